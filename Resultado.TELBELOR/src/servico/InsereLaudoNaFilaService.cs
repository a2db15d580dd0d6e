/*
 * Finds released exam results that are not yet queued and writes each one into the
 * fila_rcl_clickvita queue as PENDENTE, first deleting any earlier entry with the same key. The
 * other methods put queue rows and integration-file rows back to pending states, read and
 * overwrite a single processing-status flag, mark batches as PRE_EM_PROCESSAMENTO, and count rows
 * to check whether records exist. Every method gets a Smart connection from the injected
 * IConexaoDB and builds its SQL by concatenation. Text values go through TextoSql and numeric
 * values through NumeroSql. The DatasExecucao list is only stored and handed back through the
 * get/set pair; no query here reads it.
 */
using System;
using System.Collections.Generic;
using PxLibrary.Dados;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Resources;
using Encoder = System.Text.Encoder;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;

namespace Resultado.TELBELOR.servico
{
    public class InsereLaudoNaFilaService : IInsereLaudoNaFila
    {
        /// <summary>
        /// Connection source; each public method asks it for a Smart instance at the start of the
        /// call rather than keeping one in a field.
        /// </summary>
        private readonly IConexaoDB _iconexaoDB;
        /// <summary>
        /// setdatasExecucao replaces this reference without copying, so the caller and this service
        /// share the same list object afterwards.
        /// </summary>
        public List<DatasExecucao> datasExecucao = new List<DatasExecucao>();
        public int DataAtualDiasBuscar = 0;
        public int QuantidadeRegistros;

        public InsereLaudoNaFilaService(IConexaoDB iconexaoDB)
        {
            _iconexaoDB = iconexaoDB;
            datasExecucao = new List<DatasExecucao>();
            DataAtualDiasBuscar = 0;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil. Null stays null, and concatenating null in C# adds nothing, so it ends
        /// up as an empty '' literal.
        /// </summary>
        private static string TextoSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Passes the text through unchanged when it parses as an invariant-culture number, e.g.
        /// "123" stays "123". Anything else, including null, empty or "abc", becomes the unquoted
        /// SQL keyword NULL, so the caller must not wrap the result in quotes.
        /// </summary>
        private static string NumeroSql(string valor)
        {
            return decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? valor : "NULL";
        }

        /// <summary>
        /// Normal mode takes rows released on or after dataCorteFin, and dataCorteIni is ignored.
        /// The three UNION branches split exams by smk_ind_web_laudo: 'S' takes all, 'L' only when
        /// a law row with law_usi_tipo 'P' exists, and 'C' only when RCL_CONCLUSAO is N, ? or A.
        /// Every branch skips exams already in the queue, matched on series, order, smm, code and
        /// code type.
        /// </summary>
        public void InserirNaFila(string dataCorteIni, string dataCorteFin, string retroativo)
        {
            Smart smart = _iconexaoDB.getInstacia();

            var comando = @"select osm_str, rcl_cod, rcl_tpcod, rcl_pac, rcl_osm_serie, rcl_osm, rcl_smm from osm inner join rcl on rcl_osm = osm_num and rcl_osm_serie = osm_serie inner join smk on smk_cod = rcl_cod and smk_tipo = rcl_tpcod where smk_ind_web_laudo = 'S' and RCL_STAT = 'L' and NOT exists (" +
                                            "select 1 from fila_rcl_clickvita where fila_rcl_clickvita.os_serie = rcl.rcl_osm_serie and fila_rcl_clickvita.os_num = rcl_osm and fila_rcl_clickvita.os_smm_num = rcl.rcl_smm " +
                                            "and fila_rcl_clickvita.rcl_cod = rcl.rcl_cod and fila_rcl_clickvita.rcl_tpcod = rcl.rcl_tpcod) and RCL_DTHR_LIB >= '" + TextoSql(dataCorteFin) + "' " +
                                            "union " +
                                            " select osm_str, rcl_cod, rcl_tpcod, rcl_pac, rcl_osm_serie, rcl_osm, rcl_smm from osm inner join rcl on rcl_osm = osm_num and rcl_osm_serie = osm_serie inner join smk on smk_cod = rcl_cod and smk_tipo = rcl_tpcod where smk_ind_web_laudo='L' and RCL_STAT = 'L' and exists " +
                                            "(select 1 from law where law_smk_tipo = smk_tipo and law_smk_cod = smk_cod and law_usi_tipo = 'P') " +
                                            " and NOT exists (select 1 from fila_rcl_clickvita where fila_rcl_clickvita.os_serie = rcl.rcl_osm_serie and fila_rcl_clickvita.os_num = rcl_osm and fila_rcl_clickvita.os_smm_num = rcl.rcl_smm " +
                                            "and fila_rcl_clickvita.rcl_cod = rcl.rcl_cod and fila_rcl_clickvita.rcl_tpcod = rcl.rcl_tpcod) and RCL_DTHR_LIB >= '" + TextoSql(dataCorteFin) + @"' " +
                                            @"union " +
                                            @" select osm_str, rcl_cod, rcl_tpcod, rcl_pac, rcl_osm_serie, rcl_osm, rcl_smm from osm inner join rcl on rcl_osm = osm_num and rcl_osm_serie = osm_serie inner join smk on smk_cod = rcl_cod and smk_tipo = rcl_tpcod where smk_ind_web_laudo='C' and RCL_STAT = 'L' and RCL_CONCLUSAO in ('N', '?', 'A')  " +
                                            "and NOT exists (select 1 from fila_rcl_clickvita where fila_rcl_clickvita.os_serie = rcl.rcl_osm_serie and fila_rcl_clickvita.os_num = rcl_osm and fila_rcl_clickvita.os_smm_num = rcl.rcl_smm " +
                                            "and fila_rcl_clickvita.rcl_cod = rcl.rcl_cod and fila_rcl_clickvita.rcl_tpcod = rcl.rcl_tpcod) and RCL_DTHR_LIB >= '" + TextoSql(dataCorteFin) + "'";

            // Calling Equals on a null retroativo throws NullReferenceException. In retroactive
            // mode the status filter widens to I, E and L, and RCL_DTHR_LIB is bounded inclusively
            // on both sides. The dates are placed between quotes exactly as given, so their format
            // must be one the database accepts.
            if (retroativo.Equals("S"))
            {
                //Modificação para inserir dados retroativos, será necessário informar o rcl_dthr_lib entre $dataCorte e $dataCorteFim -->
                comando =
                    @"select osm_str, rcl_cod, rcl_tpcod, rcl_pac, rcl_osm_serie, rcl_osm, rcl_smm from osm inner join rcl on rcl_osm = osm_num and rcl_osm_serie = osm_serie inner join smk on smk_cod = rcl_cod and smk_tipo = rcl_tpcod where smk_ind_web_laudo = 'S' and RCL_STAT in ('I', 'E', 'L') and NOT exists (" +
                    "select 1 from fila_rcl_clickvita where fila_rcl_clickvita.os_serie = rcl.rcl_osm_serie and fila_rcl_clickvita.os_num = rcl_osm and fila_rcl_clickvita.os_smm_num = rcl.rcl_smm " +
                    "and fila_rcl_clickvita.rcl_cod = rcl.rcl_cod and fila_rcl_clickvita.rcl_tpcod = rcl.rcl_tpcod) and RCL_DTHR_LIB >= '" + TextoSql(dataCorteIni) + "' and RCL_DTHR_LIB <= '" + TextoSql(dataCorteFin) + @"' " +
                    @"union " +
                    @" select osm_str, rcl_cod, rcl_tpcod, rcl_pac, rcl_osm_serie, rcl_osm, rcl_smm from osm inner join rcl on rcl_osm = osm_num and rcl_osm_serie = osm_serie inner join smk on smk_cod = rcl_cod and smk_tipo = rcl_tpcod where smk_ind_web_laudo='L' and RCL_STAT in ('I', 'E', 'L') and exists " +
                    "(select 1 from law where law_smk_tipo = smk_tipo and law_smk_cod = smk_cod and law_usi_tipo = 'P') " +
                    " and NOT exists (select 1 from fila_rcl_clickvita where fila_rcl_clickvita.os_serie = rcl.rcl_osm_serie and fila_rcl_clickvita.os_num = rcl_osm and fila_rcl_clickvita.os_smm_num = rcl.rcl_smm " +
                    "and fila_rcl_clickvita.rcl_cod = rcl.rcl_cod and fila_rcl_clickvita.rcl_tpcod = rcl.rcl_tpcod) " +
                    "and RCL_DTHR_LIB >= '" + TextoSql(dataCorteIni) + "' and RCL_DTHR_LIB <= '" + TextoSql(dataCorteFin) + @"' " +
                    @"union " +
                    @" select osm_str, rcl_cod, rcl_tpcod, rcl_pac, rcl_osm_serie, rcl_osm, rcl_smm from osm inner join rcl on rcl_osm = osm_num and rcl_osm_serie = osm_serie inner join smk on smk_cod = rcl_cod and smk_tipo = rcl_tpcod where smk_ind_web_laudo='C' and RCL_STAT in ('I', 'E', 'L') and RCL_CONCLUSAO in ('N', '?', 'A')  " +
                    "and NOT exists (select 1 from fila_rcl_clickvita where fila_rcl_clickvita.os_serie = rcl.rcl_osm_serie and fila_rcl_clickvita.os_num = rcl_osm and fila_rcl_clickvita.os_smm_num = rcl.rcl_smm " +
                    "and fila_rcl_clickvita.rcl_cod = rcl.rcl_cod and fila_rcl_clickvita.rcl_tpcod = rcl.rcl_tpcod) " +
                    "and RCL_DTHR_LIB >= '" + TextoSql(dataCorteIni) + "' and RCL_DTHR_LIB <= '" + TextoSql(dataCorteFin) + "'";
            }

            // The code assumes the query returns at least one table and reads only Tables[0].
            var dataSet = smart.getDataSet(comando);

            Console.WriteLine(
                $"[01] - GerarLaudo->InserirNaFila: encontrados: {(dataSet.Tables[0].Rows != null ? dataSet.Tables[0].Rows.Count : 0)} registros");

            UtilSmart.RegistrarLogWindows(
                $"[01] - GerarLaudo->InserirNaFila: encontrados: {(dataSet.Tables[0].Rows != null ? dataSet.Tables[0].Rows.Count : 0)} registros");

            // For each row, any queue entry for the same order, smm and exam is removed before
            // inserting, so each exam keeps a single entry.
            foreach (DataRow tables in dataSet.Tables[0].Rows)
            {
                // A new GUID in its default hyphenated text form becomes the queue entry id for
                // each row.
                var id = Guid.NewGuid().ToString();
                // Numeric key columns go through NumeroSql. If one is empty it becomes NULL, and
                // the equality tests in the DELETE below then match no rows under SQL null
                // comparison rules.
                var rcl_osm_serie = NumeroSql(tables["rcl_osm_serie"].ToString());
                var rcl_osm = NumeroSql(tables["rcl_osm"].ToString());
                var rcl_smm = NumeroSql(tables["rcl_smm"].ToString());
                var rcl_cod = TextoSql(tables["rcl_cod"].ToString());
                var osm_str = TextoSql(tables["osm_str"].ToString());
                var pac = NumeroSql(tables["rcl_pac"].ToString());
                var rcl_tpcod = TextoSql(tables["rcl_tpcod"].ToString());

                // The DELETE runs before the INSERT and uses all five key columns, which keeps a
                // single entry per exam. The outer query already excludes queued exams, so this
                // mainly matters when something queues the same exam between the select and this
                // point.
                smart.Execute("DELETE FROM fila_rcl_clickvita WHERE os_serie =" + rcl_osm_serie +
                                      " AND os_num=" + rcl_osm + " AND os_smm_num=" + rcl_smm + " AND rcl_cod='" + rcl_cod + "' AND rcl_tpcod='" + rcl_tpcod + "'");
                // Local time in a sortable 24-hour format, e.g. 2024-03-05 14:07:09 style text,
                // stored as dthr_insert.
                var dthr_insert = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The value list must follow the column list order. status_rcl is always 'L' and
                // status_fila is always 'PENDENTE' for new entries.
                smart.Execute(
                    "INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, rcl_tpcod, rcl_cod, os_str, pac, dthr_insert, status_rcl, status_fila) VALUES ('" +
                    id + "'," + rcl_osm_serie + "," + rcl_osm + "," + rcl_smm + ",'" + rcl_tpcod + "','" +
                    rcl_cod + "','" + osm_str + "'," + pac + ", '" + dthr_insert + "','L', 'PENDENTE')");
            }
        }

        /// <summary>
        /// Queues one item supplied by the caller with the same delete-then-insert pattern, taking
        /// the patient from pac_cod. It then removes the arq_integrados_clickvita rows for the
        /// order.
        /// </summary>
        public void InserirNaFilaIndividual(FilaEnvioClickvita item)
        {
            Smart smart = _iconexaoDB.getInstacia();

            var dthr_insert = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var id = Guid.NewGuid();
            smart.Execute("DELETE FROM fila_rcl_clickvita WHERE os_serie =" + NumeroSql(item.OsSerie) +
                                      " AND os_num=" + NumeroSql(item.OsNum) + " AND os_smm_num=" + NumeroSql(item.OsSmmNUm) + " AND rcl_cod='" + TextoSql(item.RclCod) + "' AND rcl_tpcod='" + TextoSql(item.RclTpCod) + "'");
            smart.Execute(
                "INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, rcl_tpcod, rcl_cod, os_str, pac, dthr_insert, status_rcl, status_fila) VALUES ('" +
                id + "'," + NumeroSql(item.OsSerie) + "," + NumeroSql(item.OsNum) + "," + NumeroSql(item.OsSmmNUm) + ",'" + TextoSql(item.RclTpCod) + "','" +
                TextoSql(item.RclCod) + "','" + TextoSql(item.OsStr) + "'," + NumeroSql(item.pac_cod) + ", '" + dthr_insert + "','L', 'PENDENTE')");
            // This DELETE is keyed only on series, order and smm, so it clears integrated-file
            // rows for every exam of that order and smm, not just the one queued.
            smart.Execute("DELETE FROM arq_integrados_clickvita WHERE os_serie = " + NumeroSql(item.OsSerie) + " and os_num = " + NumeroSql(item.OsNum) + " and os_smm_num = " + NumeroSql(item.OsSmmNUm));
        }

        /// <summary>
        /// Returns true when at least one rcl row for the order and smm joins an img_rcl row with
        /// img_rcl_impressao = 'S', matched on the same dthr and code. count(*) yields one row, so
        /// the loop decides on that row; the final false is reached only if no row comes back.
        /// </summary>
        public bool validaRegistro(DataRow itemOs, Smart smart)
        {
            var comando = "select count(*) total from rcl, img_rcl where rcl_osm_serie =" + NumeroSql(itemOs["rcl_osm_serie"].ToString().ToString().Trim()) + " and   rcl_osm = " + NumeroSql(itemOs["rcl_osm"].ToString().ToString().Trim()) + " and rcl_smm = " + NumeroSql(itemOs["rcl_smm"].ToString().ToString().Trim()) + " and img_rcl_impressao = 'S' and rcl_dthr = img_rcl_rcl_dthr and rcl_cod = img_rcl_rcl_cod";
            var item = smart.getDataSet(comando);
            foreach (DataRow rows in item.Tables[0].Rows)
            {
                // int.Parse throws if the count column is not plain integer text.
                if (int.Parse(rows["total"].ToString().Trim()) == 0)
                {                    
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the queue holds any entry for the order and smm, whatever the exam
        /// code, so it checks order-level presence rather than per-exam duplicates.
        /// </summary>
        public bool validaRegistroDuplicado(DataRow itemOs, Smart smart)
        {
            var comando = "select count(*) total from fila_rcl_clickvita where os_serie =" + NumeroSql(itemOs["rcl_osm_serie"].ToString().ToString().Trim()) + " and os_num= " + NumeroSql(itemOs["rcl_osm"].ToString().ToString().Trim()) + " and os_smm_num=" + NumeroSql(itemOs["rcl_smm"].ToString().ToString().Trim()) + "";
            var item = smart.getDataSet(comando);
            foreach (DataRow rows in item.Tables[0].Rows)
            {
                if (int.Parse(rows["total"].ToString().Trim()) == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Start-up recovery. Every integration file not FINALIZADO goes back to PENDENTE_ENVIO
        /// with a new dt_reg, and arq_intconc_clickvita is emptied with no filter. Queue entries
        /// left in PRE_EM_PROCESSAMENTO, EM_PROCESSAMENTO or ERRO return to PENDENTE with a new
        /// dthr_insert.
        /// </summary>
        public void Inicializa()
        {
            Smart smart = _iconexaoDB.getInstacia();

            smart.Execute("UPDATE arquivos_integracao_clickvita  SET status = 'PENDENTE_ENVIO', dt_reg='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE status <> 'FINALIZADO'");
            smart.Execute("DELETE FROM arq_intconc_clickvita");
            smart.Execute("UPDATE fila_rcl_clickvita  SET status_fila = 'PENDENTE', dthr_insert='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE status_fila in ('PRE_EM_PROCESSAMENTO', 'EM_PROCESSAMENTO', 'ERRO')");
        }

        /// <summary>
        /// Resets one order. serie and os are required, and a null or empty value throws before any
        /// query runs; the [1] or [2] marker names which one. smm is optional: for ("1", "500",
        /// null) every smm of order 500 in series 1 is affected.
        /// </summary>
        public void ResetGet(string serie, string os, string smm)
        {
            Smart smart = _iconexaoDB.getInstacia();
            string comando = "SELECT id_arquivo, os_serie, os_num, os_smm_num FROM arquivos_integracao_clickvita WHERE status <> 'FINALIZADO'";
            if (serie != null && serie.Length > 0)
            {
                comando = comando + " and os_serie=" + NumeroSql(serie);
            }
            else
            {
                throw new Exception("Parametro informados inválidos[1].");
            }

            if (os != null && os.Length > 0)
            {
                comando = comando + " and os_num=" + NumeroSql(os);
            }
            else
            {
                throw new Exception("Parametro informados inválidos[2].");
            }

            if (smm != null && smm.Length > 0)
            {
                comando = comando + " and os_smm_num=" + NumeroSql(smm);
            }

            var existsRegistro = smart.getDataSet(comando);
            // Tables[0] is indexed directly, so the code assumes the query returns a table.
            if (existsRegistro != null && existsRegistro.Tables[0].Rows.Count > 0)
            {
                // The statements are built from the parameters, not from registro. Each matching
                // row therefore issues the same update and delete again; the row count only
                // decides whether they run at all.
                foreach (DataRow registro in existsRegistro.Tables[0].Rows)
                {
                    string strUpdateD =
                        "UPDATE arquivos_integracao_clickvita  SET status = 'PENDENTE_ENVIO' WHERE os_serie=" + NumeroSql(serie) +
                        " and os_num=" + NumeroSql(os);
                    if (smm != null && smm.Length > 0)
                    {
                        strUpdateD = strUpdateD + " and os_smm_num=" + NumeroSql(smm);
                    }
                    smart.Execute(strUpdateD);

                    string comandoDel = "DELETE FROM arq_intconc_clickvita where os_serie=" + NumeroSql(serie) + " and os_num=" + NumeroSql(os);
                    if (smm != null && smm.Length > 0)
                    {
                        // This filter compares smm as quoted text against os_smm_nums, unlike the
                        // numeric os_smm_num comparisons used elsewhere.
                        comandoDel = comandoDel + " and os_smm_nums='" + TextoSql(smm) + "'";
                    }
                    smart.Execute(comandoDel);
                }
            }

            // The second phase looks only at queue entries in EM_PROCESSAMENTO or ERRO;
            // PRE_EM_PROCESSAMENTO is not included, unlike in Inicializa. If any match, the update
            // has no status filter and sets every queue entry for the key to PENDENTE, leaving
            // dthr_insert unchanged.
            comando = "SELECT id, os_serie, os_num, os_smm_num FROM fila_rcl_clickvita WHERE status_fila in ('EM_PROCESSAMENTO', 'ERRO') and os_serie=" + NumeroSql(serie) + " and os_num=" + NumeroSql(os);
            if (smm != null && smm.Length > 0)
            {
                comando = comando + " and os_smm_num=" + NumeroSql(smm);
            }

            existsRegistro = smart.getDataSet(comando);
            if (existsRegistro != null && existsRegistro.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow registro in existsRegistro.Tables[0].Rows)
                {
                    string strUpdateD = "UPDATE fila_rcl_clickvita SET status_fila = 'PENDENTE' WHERE os_serie=" + NumeroSql(serie) + " and os_num=" + NumeroSql(os);
                    if (smm != null && smm.Length > 0)
                    {
                        strUpdateD = strUpdateD + " and os_smm_num=" + NumeroSql(smm);
                    }
                    smart.Execute(strUpdateD);
                }
            }
        }

        /// <summary>
        /// Sets every queue entry for the order, optionally narrowed by smm, back to PENDENTE with
        /// a fresh dthr_insert, whatever its current status. There is no parameter check, so an
        /// empty serie or os becomes NULL and matches nothing.
        /// </summary>
        public void ResetFilaRclClickvita(string serie, string os, string smm)
        {
            Smart smart = _iconexaoDB.getInstacia();

            string strUpdateD = "UPDATE fila_rcl_clickvita SET status_fila = 'PENDENTE', dthr_insert='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE os_serie=" + NumeroSql(serie) +
                                " and os_num=" + NumeroSql(os);
            if (smm != null && smm.Length > 0)
            {
                strUpdateD = strUpdateD + " and os_smm_num=" + NumeroSql(smm);
            }
            smart.Execute(strUpdateD);
        }

        /// <summary>
        /// Does the same as the first phase of ResetGet, but without the existence check or the
        /// FINALIZADO filter, and it also refreshes dt_reg.
        /// </summary>
        public void ResetArquivosIntegracaoClickvita(string serie, string os, string smm)
        {
            Smart smart = _iconexaoDB.getInstacia();

            string strUpdateD = "UPDATE arquivos_integracao_clickvita  SET status = 'PENDENTE_ENVIO', dt_reg='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE os_serie=" + NumeroSql(serie) +
                                " and os_num=" + NumeroSql(os);
            if (smm != null && smm.Length > 0)
            {
                strUpdateD = strUpdateD + " and os_smm_num=" + NumeroSql(smm);
            }
            smart.Execute(strUpdateD);

            string comandoDel = "DELETE FROM arq_intconc_clickvita where os_serie=" + NumeroSql(serie) + " and os_num=" + NumeroSql(os);
            if (smm != null && smm.Length > 0)
            {
                comandoDel = comandoDel + " and os_smm_nums='" + TextoSql(smm) + "'";
            }
            smart.Execute(comandoDel);
        }

        /// <summary>
        /// Reads status from the first row of iniDistribuicaoLaudos, trimmed. Returns "D" when the
        /// table has no rows.
        /// </summary>
        public string consultaProcessamento()
        {
            Smart smart = _iconexaoDB.getInstacia();
            var comando = "select status from iniDistribuicaoLaudos";
            
            var dataSet = smart.getDataSet(comando);
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                return row["status"].ToString().Trim();
            }
            return "D";

        }

        public void AtualizaStatusProcessamento(string status)
        {
            Smart smart = _iconexaoDB.getInstacia();

            // The update has no WHERE clause, so every row of iniDistribuicaoLaudos gets the new
            // status.
            var update = @"update iniDistribuicaoLaudos set status='" + TextoSql(status) + "'";
            smart.Execute(update);           
        }

        /// <summary>
        /// Issues one update per item, keyed by its Id converted to text. An empty list issues
        /// nothing.
        /// </summary>
        public void AtualizarStatusAntesGeraLaudo(List<FilaRCLClickvita> lista)
        {
            Smart smart = _iconexaoDB.getInstacia();
            foreach (var item in lista)
            {
                var update = @"update fila_rcl_clickvita set status_fila = 'PRE_EM_PROCESSAMENTO' where id = '" + TextoSql(Convert.ToString(item.Id)) + "'";
                smart.Execute(update);
            }
        }

        public List<DatasExecucao> getdatasExecucao()
        {
            return datasExecucao;
        }

        public void setdatasExecucao(List<DatasExecucao> listadt)
        {
            datasExecucao = listadt;
        }
    }

}
