// Stand-in for PxLibrary.Models.DataConn of the lab system maker's data library PxLibrary:
// holds the connection settings that ConexaoDB reads from the [SMART] section of smart.ini.
namespace PxLibrary.Models
{
    public class DataConn
    {
        public string Server { get; }
        public string User { get; }
        public string Password { get; }
        public string Catalog { get; }
        public string Dbms { get; }
        public string Dsn { get; }

        public DataConn(string server, string user, string password, string catalog, string dbms, string dsn)
        {
            Server = server;
            User = user;
            Password = password;
            Catalog = catalog;
            Dbms = dbms;
            Dsn = dsn;
        }
    }
}
