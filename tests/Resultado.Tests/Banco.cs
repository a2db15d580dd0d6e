using System.Globalization;
using PxLibrary.Dados;
using Resultado.TELBELOR.servico;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resultado.Tests
{
    /// <summary>
    /// The local PostgreSQL that scripts/db.sh starts: writes the "c:\smart\smart.ini" that
    /// ConexaoDB reads in the working directory and empties the tables between tests.
    /// </summary>
    public static class Banco
    {
        public static ConexaoDB Conexao()
        {
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            string porta = Environment.GetEnvironmentVariable("RESULTADO_PGPORT") ?? "55432";
            File.WriteAllText("c:\\smart\\smart.ini", "[SMART]\nServerName=127.0.0.1:" + porta +
                "\nUserId=smart\nLogPass=smart\nDatabase=smart\nDBMS=POSTGRES\nDSN=smart\n");
            var conexao = new ConexaoDB();
            conexao.getInstacia().Execute("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' AND tablename <> 'cfg' LOOP EXECUTE 'DELETE FROM ' || t; END LOOP; END $$");
            return conexao;
        }

        public static System.Data.DataRowCollection Linhas(Smart smart, string sql)
        {
            return smart.getDataSet(sql).Tables[0].Rows;
        }
    }
}
