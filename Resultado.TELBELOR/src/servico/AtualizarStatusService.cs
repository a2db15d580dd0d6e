/*
 * Marks one integration item as executed. It looks up the item's row in
 * arquivos_integracao_clickvita by parent id and item id. It then sets the matching smm and rcl
 * records to status 'E' and appends a lil row with the user and the current time. Every statement
 * runs on the single Smart connection obtained from IConexaoDB. The method returns false when no
 * row matches.
 */
using Resultado.TELBELOR.interfaces;
using System;
using System.Data;

namespace Resultado.TELBELOR.servico
{
    public class AtualizarStatusService
    {
        private readonly IConexaoDB _iconexaoDB;

        public AtualizarStatusService(IConexaoDB iconexaoDB)
        {
            _iconexaoDB = iconexaoDB;
        }

        /// <summary>
        /// Doubles each apostrophe so the value can sit inside a single-quoted SQL literal, e.g.
        /// O'Brien becomes O''Brien; null becomes an empty string.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return valor == null ? "" : valor.Replace("'", "''");
        }

        public bool AtualizarStatus(int id_pai, string id_item, string status , string usuario)
        {
            PxLibrary.Dados.Smart conn = _iconexaoDB.getInstacia();

            int pSerie = 0;
            int pOSM = 0;
            int pSMM = 0;
            string pCodigo = "";
            string pTipoCodigo = "";
           
            foreach (DataRow dr in conn.getDataSet($"select id_integracao, id_integracao_item, id_arquivo, os_serie, os_num,	os_smm_num,	rcl_cod, rcl_tpcod, os_str, pac, status from arquivos_integracao_clickvita where id_integracao = {id_pai} and id_integracao_item = '{EscaparSql(id_item)}'").Tables[0].Rows)
            {
                // int.Parse throws on a null or non-numeric column, so a malformed row stops the
                // method before any update for it runs.
                pSerie = int.Parse(dr["os_serie"].ToString());
                pOSM = int.Parse(dr["os_num"].ToString());
                pSMM = int.Parse(dr["os_smm_num"].ToString());
                pCodigo = dr["rcl_cod"].ToString().Trim();
                pTipoCodigo = dr["rcl_tpcod"].ToString().Trim();

                // One timestamp string is taken per row and later written as lil_dthr.
                string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // The smm_tpcod filter is added only when the row has a non-empty type code;
                // otherwise every smm row with that series, order and number is set to 'E'.
                string strSql = "UPDATE smm SET SMM_EXEC = 'E' " +
                                    "WHERE smm_osm_serie = " + pSerie  +
                                    " and smm_osm=" + pOSM +
                                    " and smm_num=" + pSMM +
                                    (pTipoCodigo.Length > 0 ? " and smm_tpcod='" +   EscaparSql(pTipoCodigo) + "'" : "") ;

                conn.Execute(strSql);

                strSql = "UPDATE rcl SET rcl_stat ='E' WHERE rcl_cod = '" + EscaparSql(pCodigo) +
                                "' and rcl_osm_serie =" + pSerie +
                                " and rcl_osm=" + pOSM +
                                " and rcl_smm=" + pSMM +
                                (pTipoCodigo.Length > 0 ? " and rcl_tpcod='" + EscaparSql(pTipoCodigo) + "'" : "");

                conn.Execute(strSql);

                // Fixed values 1, 'B' and 'ClickVita' fill lil_vias, lil_destino and lil_obs.
                string logInsert = "INSERT INTO lil (lil_osm_serie, lil_osm_num, lil_smm_num, lil_dthr, lil_usr_login, lil_vias, lil_destino, lil_obs) values (" +
                                                    pSerie + ", " + pOSM + ", " + pSMM + ", '" + agora + "', '" + EscaparSql(usuario) + "', 1, 'B', 'ClickVita')";
                conn.Execute(logInsert);

                // Returning inside the loop means only the first matching row is updated and
                // logged, even if several match.
                return true;
            }
            return false;
        }
    }
}
