/*
 * Validates an institution and unit pair by counting matching rows in config_integra_bcs. It
 * returns true when the count is positive and throws for every other outcome, so callers never
 * receive false.
 */
using System;
using System.Data;
using PxLibrary.Dados;
using Resultado.TELBELOR.interfaces;

namespace Resultado.TELBELOR.servico
{
    public class UserInformationService
    {
        private readonly IConexaoDB _iconexaoDB;

        public UserInformationService(IConexaoDB iconexaoDB)
        {
            _iconexaoDB = iconexaoDB;
        }
        
        public bool GetUserInformation(string instituicao, string unitId)
        {
            Smart smartInstancia = _iconexaoDB.getInstacia();
            // Both inputs are trimmed and single quotes doubled before concatenation into the SQL
            // text, so O'Brien becomes O''Brien; a null input throws on Trim.
            string query = "select COUNT(*) total from config_integra_bcs where config_cod_instituicao ='" + instituicao.Trim().Replace("'", "''") + "' and config_unitid = '" + unitId.Trim().Replace("'", "''") + "'";
            
            DataSet dsRetornoApi = smartInstancia.getDataSet(query);
            var result = false;
            if (dsRetornoApi.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in dsRetornoApi.Tables[0].Rows)
                {
                    // An empty total raises the [002] error and a zero count the plain one;
                    // int.Parse throws its own exception on non-numeric text.
                    if (dr["total"].ToString().Trim().Length > 0)
                    {
                        if (int.Parse(dr["total"].ToString().Trim()) > 0)
                        {
                            result = true;
                        }
                        else
                        {
                            throw new Exception("Dados de autenticação inválidos.");
                        }
                    }
                    else
                        throw new Exception("Dados de autenticação inválidos.[002]");
                }
            }
            else
                throw new Exception("Dados de autenticação inválidos.[001]");
            return result;
        }
    }
}
