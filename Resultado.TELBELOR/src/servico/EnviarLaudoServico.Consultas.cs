/*
 * Reads and writes the database tables behind report delivery. It lists queued and sent report
 * items, loads the physician and file data for one exam item, and reads the quarantine and block
 * flags of its latest diligence record. It also runs order-level and item-level financial-hold
 * checks, merges an order's stored base64 PDFs into one document, and sets job ids and status on
 * the integration tables. Each method takes a Smart connection from _iconexaoDB and builds SQL
 * text, passing numeric keys through Numero and text values through TratarAspas. Most lookups go
 * through execConsulta, which yields the first row or null, and ValidaDataRow then tests that row.
 * The agreement row from getDrCnvPlano feeds the financial checks through its cnv_caixa_fatura
 * column.
 */
using System;
using PxLibrary.Dados;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using Newtonsoft.Json;
using Resultado.TELBELOR.interfaces;
using System.Collections.Generic;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Modelos;
using System.Linq;
using System.Globalization;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {
        /// <summary>
        /// Returns sent items whose result is not in status 'E' and whose exam item is not marked
        /// 'E' in smm_exec, joined with the stored-file table to get rcl_ret_num. The data argument
        /// limits results to those released at or after that value.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudosEnviadosAlterados(string data)
        {
            List<FilaEnvioClickvita> lista = new List<FilaEnvioClickvita>();

            Smart smart = _iconexaoDB.getInstacia();
            string query = "select id, arq_integrados_clickvita.os_serie os_serie, arq_integrados_clickvita.os_num os_num, arq_integrados_clickvita.os_smm_num os_smm_num, " +
            " rcl.rcl_cod rcl_cod, rcl.rcl_tpcod rcl_tpcod, os_str, pac, arq_integrados_clickvita.status status, id_integracao, id_integracao_item, protocol_identifier, " +
            " protocol_password, arq_integrados_clickvita.rcl_dthr_lib rcl_dthr_lib, dt_reg, dt_integracao, obs, arquivos_integracao_clickvita.rcl_ret_num " +
            " from arq_integrados_clickvita " +
            " inner join arquivos_integracao_clickvita on arquivos_integracao_clickvita.id_arquivo = arq_integrados_clickvita.id_arquivo " +
            " inner join smm on smm.smm_osm_serie = arq_integrados_clickvita.os_serie and smm.smm_osm = arq_integrados_clickvita.os_num and smm.smm_num = arq_integrados_clickvita.os_smm_num " +
            " inner join rcl on smm.smm_osm_serie = rcl.rcl_osm_serie and rcl.rcl_osm = smm.smm_osm and rcl.rcl_smm = smm.smm_num" +
            " where rcl.rcl_stat <> 'E' and smm.smm_exec <> 'E'";


            // An empty string skips the date filter, which makes the result match the overload
            // without arguments.
            if(data != "")
            {
                // The value is compared as a quoted literal, so its text must be in a form the
                // database accepts for RCL_DTHR_LIB.
                query = query + " and rcl.RCL_DTHR_LIB >= '" + TratarAspas(data) + "'";
            }
            

            DataSet dataSet = smart.getDataSet(query);
            foreach (DataRow item in dataSet.Tables[0].Rows)
            {
                // One queue entry is built per joined row, so a sent item with several matching
                // results appears once for each. Only the first seven fields are trimmed; the rest
                // keep any padding the database returns.
                lista.Add(new FilaEnvioClickvita
                {
                    Id = item["id"].ToString().Trim(),
                    OsSerie = item["os_serie"].ToString().Trim(),
                    OsNum = item["os_num"].ToString().Trim(),
                    OsSmmNUm = item["os_smm_num"].ToString().Trim(),
                    rcl_dthr_lib = item["rcl_dthr_lib"].ToString().Trim(),
                    dt_integracao = item["dt_integracao"].ToString().Trim(),
                    obs = item["obs"].ToString().Trim(),
                    RclCod = item["rcl_cod"].ToString(),
                    RclTpCod = item["rcl_tpcod"].ToString(),
                    OsStr = item["os_str"].ToString(),
                    pac_cod = item["pac"].ToString(),
                    status = item["status"].ToString(),
                    id_integracao = item["id_integracao"].ToString(),
                    id_integracao_item = item["id_integracao_item"].ToString(),
                    protocol_identifier = item["protocol_identifier"].ToString(),
                    protocol_password = item["protocol_password"].ToString(),
                    dt_reg = item["dt_reg"].ToString(),
                    rcl_ret_num = item["rcl_ret_num"].ToString()
                });
            }

            return lista;
        }


        /// <summary>
        /// Runs the same query as the overload above with no date filter, so it returns every
        /// matching sent item.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarLaudosEnviadosAlterados()
        {
            List<FilaEnvioClickvita> lista = new List<FilaEnvioClickvita>();

            Smart smart = _iconexaoDB.getInstacia();
            string query = "select id, arq_integrados_clickvita.os_serie os_serie, arq_integrados_clickvita.os_num os_num, arq_integrados_clickvita.os_smm_num os_smm_num, " +
            " rcl.rcl_cod rcl_cod, rcl.rcl_tpcod rcl_tpcod, os_str, pac, arq_integrados_clickvita.status status, id_integracao, id_integracao_item, protocol_identifier, " +
            " protocol_password, arq_integrados_clickvita.rcl_dthr_lib rcl_dthr_lib, dt_reg, dt_integracao, obs, arquivos_integracao_clickvita.rcl_ret_num " +
            " from arq_integrados_clickvita " +
            " inner join arquivos_integracao_clickvita on arquivos_integracao_clickvita.id_arquivo = arq_integrados_clickvita.id_arquivo " +
            " inner join smm on smm.smm_osm_serie = arq_integrados_clickvita.os_serie and smm.smm_osm = arq_integrados_clickvita.os_num and smm.smm_num = arq_integrados_clickvita.os_smm_num " +
            " inner join rcl on smm.smm_osm_serie = rcl.rcl_osm_serie and rcl.rcl_osm = smm.smm_osm and rcl.rcl_smm = smm.smm_num" +
            " where rcl.rcl_stat <> 'E' and smm.smm_exec <> 'E'";

            DataSet dataSet = smart.getDataSet(query);
            foreach (DataRow item in dataSet.Tables[0].Rows)
            {
                lista.Add(new FilaEnvioClickvita
                {
                    Id = item["id"].ToString().Trim(),
                    OsSerie = item["os_serie"].ToString().Trim(),
                    OsNum = item["os_num"].ToString().Trim(),
                    OsSmmNUm = item["os_smm_num"].ToString().Trim(),
                    rcl_dthr_lib = item["rcl_dthr_lib"].ToString().Trim(),
                    dt_integracao = item["dt_integracao"].ToString().Trim(),
                    obs = item["obs"].ToString().Trim(),
                    RclCod = item["rcl_cod"].ToString(),
                    RclTpCod = item["rcl_tpcod"].ToString(),
                    OsStr = item["os_str"].ToString(),
                    pac_cod = item["pac"].ToString(),
                    status = item["status"].ToString(),
                    id_integracao = item["id_integracao"].ToString(),
                    id_integracao_item = item["id_integracao_item"].ToString(),
                    protocol_identifier = item["protocol_identifier"].ToString(),
                    protocol_password = item["protocol_password"].ToString(),
                    dt_reg = item["dt_reg"].ToString(),
                    rcl_ret_num = item["rcl_ret_num"].ToString()
                });
            }

            return lista;
        }

        /// <summary>
        /// Builds one row for an exam item holding the agreement, plan and print flag, the
        /// conclusion, the exam's confidential and web-report flags, and the stored file with its
        /// dates. It also holds up to four professionals: the three requesters on the order and the
        /// result's rcl_med. Each of the four psv joins has its own column prefix, so their fields
        /// do not collide in the row.
        /// </summary>
        public DataRow GetMedicosEBase64Exame(string OsSerie, string OsNum, string OsSmmNUm)
        {
            Smart smart = _iconexaoDB.getInstacia();
            // The professional joins are left joins, so a missing requester gives empty columns
            // rather than dropping the row. The stored-file join is an inner join, so an item with
            // no stored file yields no row at all.
            string query = "select osm_cnv, osm_pln_cod, smm_ind_prt, rcl_conclusao, smk_ind_sigiloso, smk_ind_web_laudo, osm_mreq, " +
            " psv.psv_cod psv_psv_cod, " +
            " psv.psv_nome psv_psv_nome, " +
            " psv.psv_fone1 psv_psv_fone1, " +
            " psv.psv_email psv_psv_email, " +
            " psv.psv_crm psv_psv_crm, " +
            " psv.psv_uf psv_psv_uf, " +
            " smm_mreq_1, " +
            " osm_mreq_2, " +
            " psv2.psv_cod psv2_psv_cod, " +
            " psv2.psv_nome psv2_psv_nome, " +
            " psv2.psv_fone1 psv2_psv_fone1, " +
            " psv2.psv_email psv2_psv_email, " +
            " psv2.psv_crm psv2_psv_crm, " +
            " psv2.psv_uf psv2_psv_uf, " +
            " smm_mreq_2, " +
            " osm_mreq_3, " +
            " psv3.psv_cod psv3_psv_cod, " +
            " psv3.psv_nome psv3_psv_nome, " +
            " psv3.psv_fone1 psv3_psv_fone1, " +
            " psv3.psv_email psv3_psv_email, " +
            " psv3.psv_crm psv3_psv_crm, " +
            " psv3.psv_uf psv3_psv_uf, " +
            " smm_mreq_3, " +
            " rcl_med, " +
            "  psv4.psv_cod psv4_psv_cod, " +
            " psv4.psv_nome psv4_psv_nome, " +
            " psv4.psv_fone1 psv4_psv_fone1, " +
            " psv4.psv_email psv4_psv_email, " +
            " psv4.psv_crm psv4_psv_crm, " +
            " psv4.psv_uf psv4_psv_uf,  " +
            " id_integracao_item, arquivo, rcl.rcl_dthr_lib rcl_dthr_lib, rcl.rcl_dthr rcl_dthr, arquivos_integracao_clickvita.rcl_dthr_adendo rcl_dthr_adendo, rcl.rcl_ret_num rcl_ret_num" +
            " from " +
            " osm " +
            " inner join smm on osm_serie = smm_osm_serie and osm_num = smm_osm " +
            " inner join rcl on smm_osm_serie = rcl_osm_serie and smm_osm = rcl_osm and smm_num = rcl_smm " +
            " inner join smk on smk.smk_cod = rcl.rcl_cod and smk.smk_tipo=rcl.rcl_tpcod " +
            " left join psv on psv.psv_cod = osm_mreq " +
            " left join psv psv2 on psv2.psv_cod = osm_mreq_2 " +
            " left join psv psv3 on psv3.psv_cod = osm_mreq_3 " +
            " left join psv psv4 on psv4.psv_cod = rcl_med " +
            " inner join arquivos_integracao_clickvita on arquivos_integracao_clickvita.os_serie = smm_osm_serie and arquivos_integracao_clickvita.os_num = smm_osm and arquivos_integracao_clickvita.os_smm_num = smm_num" +
            " where " +
            " smm_osm_serie=" + Numero(OsSerie) +
            " and smm_osm=" + Numero(OsNum) +
            " and smm_num = " + Numero(OsSmmNUm);
            
            // The first row with a non-empty id_integracao_item wins, checked across every table
            // the data set holds.
            DataSet data = smart.getDataSet(query);
            foreach (DataTable dt in data.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {
                    if (row["id_integracao_item"].ToString().Trim().Length > 0)
                    {
                        return row;
                    }
                }
            }
            // When no row qualifies, the query runs again and the first row of its first table is
            // returned, or null when that table is empty.
            return execConsulta(query, smart);
        }

        /// <summary>
        /// Both out values start empty and stay empty when there is no diligence record, when it
        /// has no edl code, or when the code has no edl row.
        /// </summary>
        public void GetDiligenciamento(string OsSerie, string OsNum, string OsSmmNUm, out string edl_ind_laudo_quarentena, out string edl_ind_bloq_weblaudos)
        {
            edl_ind_laudo_quarentena = "";
            edl_ind_bloq_weblaudos = "";

            Smart smart = _iconexaoDB.getInstacia();
            // Ordering by dll_dthr descending makes execConsulta pick the most recent diligence
            // record of the item.
            string query = "select dll_edl_cod from dll where dll_osm_serie=" + Numero(OsSerie) + " and dll_osm_num=" + Numero(OsNum) + " and dll_smm_num=" + Numero(OsSmmNUm) + " order by dll_dthr desc";

            DataRow dllDr = execConsulta(query, smart);
            // A null row or a blank dll_edl_cod skips the flag lookup.
            if (ValidaDataRow(dllDr, "dll_edl_cod"))
            {
                string query2 = "select edl_ind_laudo_quarentena, edl_ind_bloq_weblaudos from edl where edl_cod ='" + TratarAspas(dllDr["dll_edl_cod"].ToString().Trim()) + "'";
                DataRow dr = execConsulta(query2, smart);
                if(ValidaDataRow(dr, "edl_ind_laudo_quarentena"))
                {
                    edl_ind_laudo_quarentena = dr["edl_ind_laudo_quarentena"].ToString().Trim();
                }
                if (ValidaDataRow(dr, "edl_ind_bloq_weblaudos"))
                {
                    edl_ind_bloq_weblaudos = dr["edl_ind_bloq_weblaudos"].ToString().Trim();
                }
            }
        }

        /// <summary>
        /// Only agreements whose cnv_caixa_fatura is "C" are checked; every other type returns
        /// false. Both checks always run, and either one sets the result to true.
        /// </summary>
        public bool GetPendenciaFinanceiraOS(string OsSerie, string OsNum, DataRow CnvDataRow)
        {
            bool pendenciaFinanceiraOs = false;

            Smart smart = _iconexaoDB.getInstacia();

            // CnvDataRow is expected to carry a cnv_caixa_fatura column, as the row from
            // getDrCnvPlano does.
            if (CnvDataRow["cnv_caixa_fatura"].ToString().Trim().Equals("C"))
            {
        
                // DISTINCT can return several statuses for the order, but execConsulta hands back
                // only the first one. The order is flagged when that status is not "D".
                var query02 = "SELECT DISTINCT mte_status FROM smm, mte WHERE(smm_mte_serie = mte_serie) AND (smm_mte_seq = mte_seq) AND (smm_osm_serie =" + Numero(OsSerie) + ") AND (smm_osm =" + Numero(OsNum) + ")";
                DataRow ret02 = execConsulta(query02, smart);
                if (ValidaDataRow(ret02, "mte_status") && !ret02["mte_status"].Equals("D"))
                {
                    pendenciaFinanceiraOs = true;
                }

                // Counts payment entries on closed ("D"), undeleted movements of the order that
                // have a nonzero value, payment form 'A' and a rdi_recepcao other than 'S'. Any
                // count above zero flags the order.
                var query03 = "SELECT COUNT(*) totalPendencia03 FROM rdi, mte, smm WHERE ( mte.mte_serie = rdi.rdi_mte_serie ) AND ( mte.mte_seq = rdi.rdi_mte_seq ) AND ( mte.mte_serie = smm.smm_mte_serie ) AND ( mte.mte_seq = smm.smm_mte_seq ) AND ( smm.smm_osm_serie =" + Numero(OsSerie) + " ) AND ( smm.smm_osm =" + Numero(OsNum) + " ) AND ( mte.mte_status = 'D' ) AND ( mte.mte_del_logica = 'N' ) AND ( rdi.rdi_valor <> 0 ) AND ( rdi.rdi_forma_pag = 'A' ) AND ( rdi.rdi_recepcao <> 'S' ) ";
                DataRow ret03 = execConsulta(query03, smart);
                if (ValidaDataRow(ret03, "totalPendencia03"))
                {
                    int totalPendencia03 = 0;
                    // A count that fails to parse is left at 0, so it does not flag the order.
                    int.TryParse(ret03["totalPendencia03"].ToString(), out totalPendencia03);
                    if (totalPendencia03 > 0)
                    {
                        pendenciaFinanceiraOs = true;
                    }
                }
            }

            return pendenciaFinanceiraOs;
        }

        /// <summary>
        /// Returns the agreement row used by the financial checks, with columns cnv_caixa_fatura,
        /// pln_cod, pln_nome, cnv_cod and cnv_nome.
        /// </summary>
        public DataRow getDrCnvPlano(string plano, string cnv)
        {
            bool Continua = true;
            Smart smart = _iconexaoDB.getInstacia();

            // A blank plan is replaced by the first plan found for the agreement.
            if (plano.Trim().Length == 0)
            {
                var query = "select pln_cod from pln where pln_cnv_cod = '" + TratarAspas(cnv) + "'";
                DataRow dr = execConsulta(query, smart);
                try
                {
                    if (dr != null)
                    {
                        plano = dr["pln_cod"].ToString();
                    }
                    else
                    {
                        // The agreement has no plan, so the plan-free query below is used.
                        Continua = false;
                    }
                }
                catch (Exception)
                {
                    Continua = false;
                }
            }

            string queryCnv = "";
            if (Continua)
            {
                // When the agreement and plan pair has no match, this returns null.
                queryCnv = "select cnv_caixa_fatura, pln_cod, pln_nome, cnv_cod, cnv_nome from pln inner join cnv on cnv.cnv_cod = pln_cnv_cod where cnv_cod ='"+ TratarAspas(cnv) +"' and pln_cod='"+ TratarAspas(plano) + "'";
            }
            else
            {
                // Fills pln_cod with an empty string and pln_nome with the agreement name, so
                // callers read the same columns as in the plan query.
                queryCnv = "select cnv_caixa_fatura, '' pln_cod, cnv_nome pln_nome, cnv_cod, cnv_nome from cnv where cnv_cod ='" + TratarAspas(cnv) + "'";
            }

            return execConsulta(queryCnv, smart);

        }

        /// <summary>
        /// Sets the job id on every stored-file row of the order, since os_smm_num is not part of
        /// the filter.
        /// </summary>
        public void AtualizaJobId(string osnum, string osserie, string jobId)
        {
            Smart smart = _iconexaoDB.getInstacia();

            Constantes.WriteLineLog("Atualizando o JOBID");
            smart.Execute("UPDATE arquivos_integracao_clickvita SET JOB_ID ='" + TratarAspas(jobId) + "' WHERE os_serie=" + Numero(osserie) + " and os_num=" + Numero(osnum));
        }

        /// <summary>
        /// Does the same for the concatenated-report table, which is keyed by order only.
        /// </summary>
        public void AtualizaJobIdConc(string osnum, string osserie, string jobId)
        {
            Smart smart = _iconexaoDB.getInstacia();

            Constantes.WriteLineLog("Atualizando o JOBID");
            smart.Execute("UPDATE arq_intconc_clickvita SET JOB_ID ='" + TratarAspas(jobId) + "' WHERE os_serie=" + Numero(osserie) + " and os_num=" + Numero(osnum));
        }

        /// <summary>
        /// Marks a single exam item as waiting for processing.
        /// </summary>
        public void AtualizaStatusFila(string osnum, string osserie, string osm_smm_num)
        {
            Smart smart = _iconexaoDB.getInstacia();

            smart.Execute("UPDATE arquivos_integracao_clickvita SET STATUS ='AGD_PROCESSAMENTO' WHERE os_serie=" + Numero(osserie) + " and os_num=" + Numero(osnum) + " and os_smm_num=" + Numero(osm_smm_num));
        }

        /// <summary>
        /// Marks every concatenated-report row of the order as waiting for processing, whatever its
        /// current status.
        /// </summary>
        public void AtualizaStatusFilaConcatenado(string osnum, string osserie)
        {
            Smart smart = _iconexaoDB.getInstacia();

            smart.Execute("UPDATE arq_intconc_clickvita SET STATUS ='AGD_PROCESSAMENTO' WHERE os_serie=" + Numero(osserie) + " and os_num=" + Numero(osnum));
        }

        /// <summary>
        /// Only rows already in 'PROCESSADO' move to 'ENVIANDO'. Rows in any other status are left
        /// unchanged, and the update then touches no rows.
        /// </summary>
        public void AtualizaStatusFilaConcatenadoEnvio(string osnum, string osserie)
        {
            Smart smart = _iconexaoDB.getInstacia();

            string query = "UPDATE arq_intconc_clickvita SET STATUS ='ENVIANDO' WHERE os_serie=" + Numero(osserie) + " and os_num=" + Numero(osnum) + " AND status = 'PROCESSADO'";
            smart.Execute(query);
        }

        /// <summary>
        /// Sets the job id on one sent-item row, matched by its id as quoted text.
        /// </summary>
        public void AtualizaJobIdEnviados(string id, string jobId)
        {
            Smart smart = _iconexaoDB.getInstacia();

            Constantes.WriteLineLog("Atualizando Registro enviado o JOBID");
            smart.Execute("UPDATE arq_integrados_clickvita SET JOB_ID ='" + TratarAspas(jobId) + "' WHERE id='" + TratarAspas(id) + "'");
        }

        /// <summary>
        /// Maps each exam item number of the order to "P" (held) or "N" (released) for "B", "F" or
        /// "S" agreements. Any other agreement type gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> getPendenciaFinanceiraItensOs(DataRow CnvDataRow, List<FilaEnvioClickvita> lista, string OsSerie, string OsNum)
        {
            Smart smart = _iconexaoDB.getInstacia();
            Dictionary<string, string> getPendenciaFinanceiraItensOs = new Dictionary<string, string>();

            // Only queue entries of this order are checked. The filter is lazy, so it is evaluated
            // by the foreach below.
            var listaPorOS = lista.Where(y => { return y.OsSerie.Equals(OsSerie) && y.OsNum.Equals(OsNum); });

           
            if (CnvDataRow["cnv_caixa_fatura"].ToString().Trim().Equals("B") || CnvDataRow["cnv_caixa_fatura"].ToString().Trim().Equals("F") || CnvDataRow["cnv_caixa_fatura"].ToString().Trim().Equals("S"))
                {  
                    foreach (FilaEnvioClickvita itemExame in listaPorOS)
                    {
                        var query = "select smm_ind_prt from smm where smm_osm_serie = " + Numero(itemExame.OsSerie) + " and smm_osm = " + Numero(itemExame.OsNum) + " and smm_num=" + Numero(itemExame.OsSmmNUm);
                        DataRow drsmm = execConsulta(query, smart);
                        // An item number already in the dictionary is skipped. This keeps
                        // duplicate queue entries from adding the same key twice, which Add would
                        // reject.
                        if (getPendenciaFinanceiraItensOs.Where(x => { return x.Key.Equals(itemExame.OsSmmNUm); }).Count() <= 0)
                        {
                            string smm_ind_prt = "";

                            if (drsmm["smm_ind_prt"] != null)
                            {
                                smm_ind_prt = drsmm["smm_ind_prt"].ToString().Trim();
                            }

                            // Only items whose smm_ind_prt is "S" are tested for a hold. Every
                            // other item is recorded as "N".
                            if (smm_ind_prt.Equals("S"))
                            {
                                // The item counts as held when it has a positive smm_vlr and
                                // smm_sfat is not 'F'. For example, a count of 1 gives "P", and
                                // the continue skips the "N" entry below.
                                var query01 = "SELECT count(1) totalPendencia01 FROM smm WHERE smm_osm_serie =" + Numero(OsSerie) + " AND smm_osm =" + Numero(OsNum) + " and smm_num=" + Numero(itemExame.OsSmmNUm) + " AND smm_vlr > 0 and smm_sfat <> 'F'";

                                DataRow ret01 = execConsulta(query01, smart);
                                if (ValidaDataRow(ret01, "totalPendencia01"))
                                {
                                    int totalPendencia01 = 0;
                                    int.TryParse(ret01["totalPendencia01"].ToString(), out totalPendencia01);
                                    if (totalPendencia01 > 0)
                                    {
                                        getPendenciaFinanceiraItensOs.Add(itemExame.OsSmmNUm, "P");
                                        continue;
                                    }
                                }
                            }

                            // Reached when the item has no print flag, when its count is zero, or
                            // when the count is blank.
                            getPendenciaFinanceiraItensOs.Add(itemExame.OsSmmNUm, "N");
                        }

                    }
                }

            return getPendenciaFinanceiraItensOs;
        }

        /// <summary>
        /// Item-level hold for "B", "F" or "C" agreements. Any of the three checks below finding a
        /// row (a count above zero) gives true; other agreement types always give false.
        /// </summary>
        public bool getPendenciaFinanceiraItensOsItem(DataRow CnvDataRow, FilaEnvioClickvita itemExame)
        {
            Smart smart = _iconexaoDB.getInstacia();

            if (CnvDataRow["cnv_caixa_fatura"].ToString().Trim().Equals("B") || CnvDataRow["cnv_caixa_fatura"].ToString().Trim().Equals("F") || CnvDataRow["cnv_caixa_fatura"].ToString().Trim().Equals("C"))
            {
                    // The first check counts the item when smm_sfat is 'F', or when it is 'A' with
                    // a zero smm_vlr.
                    var query01 = "SELECT count(1) totalPendencia01 FROM smm WHERE smm_osm_serie =" + Numero(itemExame.OsSerie) + " AND smm_osm =" + Numero(itemExame.OsNum) + " and smm_num=" + Numero(itemExame.OsSmmNUm) + " AND (smm_sfat = 'F' or(smm_sfat = 'A' AND smm_vlr = 0) ) ";
                    DataRow ret01 = execConsulta(query01, smart);
                    if (ValidaDataRow(ret01, "totalPendencia01") && int.Parse(ret01["totalPendencia01"].ToString()) > 0)
                    {
                        return true;
                    }

                    // Only the first distinct movement status of the item is compared, after
                    // trimming.
                    var query02 = "SELECT DISTINCT mte_status FROM smm, mte WHERE(smm_mte_serie = mte_serie) AND (smm_mte_seq = mte_seq) AND (smm_osm_serie =" + Numero(itemExame.OsSerie) + ") AND (smm_osm =" + Numero(itemExame.OsNum) + " and smm_num = " + Numero(itemExame.OsSmmNUm) + ")";
                    DataRow ret02 = execConsulta(query02, smart);
                    if (ValidaDataRow(ret02, "mte_status") && !ret02["mte_status"].ToString().Trim().Equals("D"))
                    {
                        return true;
                    }

                    // The third check is the same payment-entry count as in
                    // GetPendenciaFinanceiraOS, narrowed to this exam item.
                    var query03 = "SELECT COUNT(*) totalPendencia03 FROM rdi, mte, smm WHERE ( mte.mte_serie = rdi.rdi_mte_serie ) AND ( mte.mte_seq = rdi.rdi_mte_seq ) AND ( mte.mte_serie = smm.smm_mte_serie ) AND ( mte.mte_seq = smm.smm_mte_seq ) AND ( smm.smm_osm_serie =" + Numero(itemExame.OsSerie) + " ) AND ( smm.smm_osm =" + Numero(itemExame.OsNum) + " ) and (smm.smm_num = " + Numero(itemExame.OsSmmNUm) + ") AND ( mte.mte_status = 'D' ) AND ( mte.mte_del_logica = 'N' ) AND ( rdi.rdi_valor <> 0 ) AND ( rdi.rdi_forma_pag = 'A' ) AND ( rdi.rdi_recepcao <> 'S' ) ";
                    DataRow ret03 = execConsulta(query03, smart);
                    if (ValidaDataRow(ret03, "totalPendencia03") && int.Parse(ret03["totalPendencia03"].ToString()) > 0)
                    {
                        return true;
                    }
                }
            
            return false;
        }

        /// <summary>
        /// A null row gives false. A DBNull value converts to an empty string, so it also gives
        /// false. The column must exist in the row, or the indexer throws.
        /// </summary>
        public bool ValidaDataRow(DataRow dr, string coluna)
        {
            if (dr != null && dr[coluna].ToString().Trim().Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes each stored report of the order into its own PDF file under diretorio and merges
        /// them through SmartUtil.PdfUtil.MergePdf. It then returns the merged file as base64.
        /// </summary>
        public string getLaudosConcatenadosBase64(string OsSerie, string OsNum, string diretorio)
        {

            Smart smart = _iconexaoDB.getInstacia();

            string query = "select arquivo from arquivos_integracao_clickvita where os_serie=" + Numero(OsSerie) + " and os_num=" + Numero(OsNum);

            // execConsultaDados returns null, not an empty set, when the order has no stored
            // reports; the order then gets the blank PDF.
            DataSet dataSet = execConsultaDados(query, smart);
            if (dataSet == null) return Constantes.getPdfBase64EmBranco();
          

            // MergePdf takes two arguments: a comma-separated list of input paths and the output
            // path.
            object[] parametros = new object[2];
            string diretorios = "";
            string diretorioAquivoConcatenado = "";

            if (!Directory.Exists(diretorio))
            {
                Directory.CreateDirectory(diretorio);
            }

            string extensao = ".pdf";

            foreach (DataRow itemLaudo in dataSet.Tables[0].Rows)
            {            
                string laudoBase64 = itemLaudo["arquivo"].ToString();
                // diretorio is joined to the file name directly, so it must end with a path
                // separator. A new GUID per file keeps the names from colliding.
                diretorioAquivoConcatenado = diretorio + Guid.NewGuid().ToString() + extensao;
                using (FileStream fs = File.Create(diretorioAquivoConcatenado))
                {
                    Byte[] arquivoCriado = Convert.FromBase64String(laudoBase64);
                    fs.Write(arquivoCriado, 0, arquivoCriado.Length);
                }
                // Each path is followed by a comma. For two reports, "d\a.pdf,d\b.pdf," results,
                // and the Substring below removes the final comma.
                diretorios += diretorioAquivoConcatenado + ",";
            }

            diretorioAquivoConcatenado = diretorio + Guid.NewGuid().ToString() + extensao;
            parametros[0] = diretorios.Substring(0, diretorios.Length - 1);
            parametros[1] = diretorioAquivoConcatenado;
            // The merged file must exist at diretorioAquivoConcatenado once this call returns,
            // because it is read back right after.
            _smartUtilService.CallInterop("SmartUtil.PdfUtil", "MergePdf", parametros);

            return Convert.ToBase64String(File.ReadAllBytes(diretorioAquivoConcatenado));
        }

        /// <summary>
        /// Like getLaudosConcatenadosBase64, but an item whose os_smm_num equals an entry of
        /// itensComPendencia gets a blank PDF instead of its report. The merged document keeps one
        /// slot per item, in query order.
        /// </summary>
        public string getLaudosConcatenadosBase64Itens(List<string> itensComPendencia, string OsSerie, string OsNum, string diretorio)
        {
            Smart smart = _iconexaoDB.getInstacia();

            string query = "select arquivo, os_smm_num from arquivos_integracao_clickvita where os_serie=" + Numero(OsSerie) + " and os_num=" + Numero(OsNum);

            DataSet dataSet = execConsultaDados(query, smart);
            if (dataSet == null) return Constantes.getPdfBase64EmBranco();
           



            object[] parametros = new object[2];
            string diretorios = "";
            string diretorioAquivoConcatenado = "";

            if (!Directory.Exists(diretorio))
            {
                Directory.CreateDirectory(diretorio);
            }

            string extensao = ".pdf";

            foreach (DataRow itemLaudo in dataSet.Tables[0].Rows)
            {
                // Matching compares each whole entry. An empty list skips the search and releases
                // every report.
                string compCod = itensComPendencia.Count > 0 ? itensComPendencia.Where(k => { return k.Trim().Equals(itemLaudo["os_smm_num"].ToString().Trim()); }).FirstOrDefault() : "";
                // FirstOrDefault gives null when no entry matches, and this turns that into an
                // empty string so the length test below works.
                compCod = compCod ?? String.Empty;
                // A matched item gets the blank PDF, so the merged document keeps one slot per
                // item.
                string laudoBase64 = compCod.Length > 0 ? Constantes.getPdfBase64EmBranco() : itemLaudo["arquivo"].ToString();

                diretorioAquivoConcatenado = diretorio + Guid.NewGuid().ToString() + extensao;
                using (FileStream fs = File.Create(diretorioAquivoConcatenado))
                {
                    Byte[] arquivoCriado = Convert.FromBase64String(laudoBase64);
                    fs.Write(arquivoCriado, 0, arquivoCriado.Length);
                }
                diretorios += diretorioAquivoConcatenado + ",";
            }

            diretorioAquivoConcatenado = diretorio + Guid.NewGuid().ToString() + extensao;
            parametros[0] = diretorios.Substring(0, diretorios.Length - 1);
            parametros[1] = diretorioAquivoConcatenado;
            _smartUtilService.CallInterop("SmartUtil.PdfUtil", "MergePdf", parametros);

            return Convert.ToBase64String(File.ReadAllBytes(diretorioAquivoConcatenado));
        }

        /// <summary>
        /// Opens its own connection and returns the first row of the first table, or null when that
        /// table has no rows.
        /// </summary>
        public DataRow execConsulta(string query)
        {
            Smart smart = _iconexaoDB.getInstacia();

            DataSet dataSet = smart.getDataSet(query);
            foreach (DataRow dr in dataSet.Tables[0].Rows)
            {
                return dr;
            }
            return null;
        }

        /// <summary>
        /// Runs a statement that returns no rows on a fresh connection instance.
        /// </summary>
        public void execComando(string query)
        {
            Smart smart = _iconexaoDB.getInstacia();

            smart.Execute(query);
        }

        /// <summary>
        /// Does the same as the single-argument overload, but on a connection the caller already
        /// holds.
        /// </summary>
        public DataRow execConsulta(string query, Smart smart)
        {
            DataSet dataSet = smart.getDataSet(query);
            foreach (DataRow dr in dataSet.Tables[0].Rows)
            {
                return dr;
            }
            return null;
        }

        /// <summary>
        /// Returns the whole data set only when its first table has rows, and null otherwise.
        /// Callers test for null instead of for an empty table.
        /// </summary>
        public DataSet execConsultaDados(string query, Smart smart)
        {
            DataSet dataSet = smart.getDataSet(query);
            if (dataSet.Tables[0].Rows.Count > 0)
            {
                return dataSet;
            }

            return null;
        }

        /// <summary>
        /// Looks up a sector's own code, its parent sector code and its company code.
        /// </summary>
        public DataRow buscarUnidadeSetor(string setor, Smart smart)
        {
            var query = "select str_cod, str_str_cod, str_emp_cod from str where str_cod = '" + TratarAspas(setor) + "'";
            return execConsulta(query, smart);
        }

        /// <summary>
        /// Returns the first gcc row marked as default.
        /// </summary>
        public DataRow buscarEmpresaDefault(Smart smart)
        {
            var query = "select gcc_str_cod, gcc_cod from gcc where gcc_default = 'S'";
            return execConsulta(query, smart);
        }

        /// <summary>
        /// Returns the gcc row of a sector together with its config_integra_bcs settings. The row
        /// carries the unit id, the institution code and the prefix.
        /// </summary>
        public DataRow buscarUnidadeGcc(string str_cod, Smart smart)
        {
            var query = "select gcc_str_cod, config_unitid, config_cod_instituicao, config_prefixo from gcc inner join config_integra_bcs on config_integra_bcs.config_gcc = gcc.gcc_cod where gcc_str_cod = '" + TratarAspas(str_cod) + "'";
            return execConsulta(query, smart);
        }

        public string getPayloadToken()
        {
            var usuario = "<USUARIO>";
            var senha = "<SENHA>";
            return "@{\"Username\":" + usuario + ", \"Password\":" + senha + "}";
        }

        /// <summary>
        /// Parses a timestamp by fixed character positions, so the input needs at least 19
        /// characters and its separators are not checked. Null or blank input returns
        /// DateTime.MinValue.
        /// </summary>
        public DateTime tratarData(string data, int modelo)
        {
            if (data != null && data.Trim().Length > 0)
            {
                int ano, mes, dia, hora, minuto, segundo;
                // Model 1 reads "dd/MM/yyyy HH:mm:ss": the day is at 0, the month at 3, the year
                // at 6, the hour at 11, the minute at 14 and the second at 17.
                if (modelo == 1)
                {
                    ano = int.Parse(data.Substring(6, 4));
                    mes = int.Parse(data.Substring(3, 2));
                    dia = int.Parse(data.Substring(0, 2));
                    hora = int.Parse(data.Substring(11, 2));
                    minuto = int.Parse(data.Substring(14, 2));
                    segundo = int.Parse(data.Substring(17, 2));
                    return new DateTime(ano, mes, dia, hora, minuto, segundo);
                }
                else
                {
                    // Any other model reads "yyyy-MM-dd HH:mm:ss": the year is at 0, the month at
                    // 5 and the day at 8, with the time at the same offsets as model 1.
                    ano = int.Parse(data.Substring(0, 4));
                    mes = int.Parse(data.Substring(5, 2));
                    dia = int.Parse(data.Substring(8, 2));
                    hora = int.Parse(data.Substring(11, 2));
                    minuto = int.Parse(data.Substring(14, 2));
                    segundo = int.Parse(data.Substring(17, 2));
                    return new DateTime(ano, mes, dia, hora, minuto, segundo);
                }
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b. Null stays null.
        /// </summary>
        private static string TratarAspas(string valor)
        {
            return valor?.Replace("'", "''");
        }

        /// <summary>
        /// Parses the trimmed text as a signed long and writes it back in invariant culture, so
        /// only digits and an optional sign reach the query. For example, " 0042 " becomes "42".
        /// Non-numeric text throws FormatException and an out-of-range value throws
        /// OverflowException.
        /// </summary>
        private static string Numero(string valor)
        {
            return long.Parse(valor.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
    }
}
