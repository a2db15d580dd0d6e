/*
 * Builds the database connection once, in the constructor, from the SMART section of
 * c:\smart\smart.ini. It then hands that same Smart instance to every caller through IConexaoDB.
 * The DBMS value read from the file is also kept, so callers can ask which database type is in
 * use.
 */
using Resultado.TELBELOR.interfaces;
using PxLibrary.Dados;
using System;

namespace Resultado.TELBELOR.servico
{
    public class ConexaoDB : IConexaoDB
    {
        public PxLibrary.Dados.Smart _smart { get; set; }

        public string _tipoBanco { get; set; }

        public ConexaoDB()
        {
            // Missing keys come back as empty strings, which are passed unchanged to DataConn.
            PxLibrary.Util.Ini arq = new PxLibrary.Util.Ini("c:\\smart\\smart.ini");

            String pServer = arq.ProfileString("SMART", "ServerName", "");
            String pUser = arq.ProfileString("SMART", "UserId", "");
            String pPassword = arq.ProfileString("SMART", "LogPass", "");
            String pCatalog = arq.ProfileString("SMART", "Database", "");

            String pDBMS = arq.ProfileString("SMART", "DBMS", "");
            _tipoBanco = pDBMS;
            String pDSN = arq.ProfileString("SMART", "DSN", "");

            _smart = new PxLibrary.Dados.Smart(new PxLibrary.Models.DataConn(pServer, pUser, pPassword, pCatalog, pDBMS, pDSN));
        }

        public PxLibrary.Dados.Smart getInstacia()
        {
            return _smart;
        }

        public string getTipoBanco()
        {
            return _tipoBanco;
        }
    }
}
