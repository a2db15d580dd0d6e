/*
 * Queues the report data of one grouped service order (series and number) for later concatenation
 * and sending. It gathers the order's pending items from the in-memory queue and from
 * arquivos_integracao_clickvita. It then resolves the integration id, the sector's gcc
 * configuration and the protocol credentials, and builds a header payload plus one exam payload
 * per item. Item rows move through AGD_PROCESSAMENTO, PROCESSANDO(1), PROCESSANDO(2),
 * PROCESSANDO(3) and CONCATENANDOLAUDOS, and each of these updates touches only rows still in the
 * previous status. The payloads are stored Base64-encoded in arq_intconc_clickvita as PENDENTE
 * rows of types HEAD, BASE64 and EXAM, and each item is logged in arq_integrados_clickvita.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using PxLibrary.Dados;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Entidade.Receiver;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {
        /// <summary>
        /// Processes only the entries of minhaLista whose series and number match item; the list
        /// may hold entries of other orders. Any exception is logged and swallowed, and
        /// contadorParalelos is decremented once on every exit, including the early returns.
        /// </summary>
        public void EnviarLaudos(OsAgrupada item, List<FilaEnvioClickvita> minhaLista, string urlReq, string urlExame, int tempoParaProcessarMinutos, int totalProcessosParalelos, ref int contadorParalelos)
        {
            // lErro and sErro are set only in the catch block and choose which summary the finally
            // block writes.
            bool lErro = false;
            string sErro = string.Empty;
            // Declared outside the try so the finally block can report the item numbers; it is
            // still empty if a failure happens before they are joined.
            string lSmmNums = "";
            Console.WriteLine("[02] - IntegrarLaudo->BuscarLaudos_listaOs_EnviarLaudos: inicio -> osnum: " + item.OsNum + " - serie: " + item.OsSerie);
            Stopwatch sw1 = Stopwatch.StartNew();
            try
            {
                Smart banco = _iconexaoDB.getInstacia();
                Constantes.WriteLineLog("Inicio do processo EnviarLaudos");
                // NumeroSql throws FormatException for a non-numeric series or number; the catch
                // below absorbs it and no status is changed.
                var osSerieSql = NumeroSql(item.OsSerie);
                var osNumSql = NumeroSql(item.OsNum);

                // Starts from the queue entries of this order and then adds every item row found
                // in the table, whatever its status.
                var lSmmNumsPendentes = minhaLista
                .Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum))
                .Select(x => x.OsSmmNUm).ToList();

                string sqlSmmNumNaOs = "select os_smm_num from arquivos_integracao_clickvita where os_serie=" + osSerieSql + " and\tos_num=" + osNumSql;

                foreach (var itSmm in banco.getDataSet(sqlSmmNumNaOs).Tables[0].Rows)
                {
                    lSmmNumsPendentes.Add(((DataRow)itSmm)["os_smm_num"].ToString().Trim());
                }

                // Removes duplicates, since an item normally appears both in the queue and in the
                // table; for example queue 3,5 and table 3,5,7 give 3,5,7.
                lSmmNumsPendentes = lSmmNumsPendentes.Distinct().ToList();

                // Joined text such as "3, 5, 7", used only in the final log lines.
                lSmmNums = string.Join(", ", lSmmNumsPendentes);

                foreach (var itSmm in lSmmNumsPendentes)
                {
                    // Claims the items: only rows still in AGD_PROCESSAMENTO move to
                    // PROCESSANDO(1), so rows in other statuses are left alone here and by the
                    // later status-filtered updates.
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='PROCESSANDO(1)' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql + " and os_smm_num= " + NumeroSql(itSmm) + " and status = 'AGD_PROCESSAMENTO'");
                }

                var id_integracao = "";
                // The first matching queue entry supplies the id; if no entry matches,
                // FirstOrDefault yields null and the resulting exception ends in the catch block.
                if (minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().id_integracao.ToString().Trim().Length == 0)
                {
                    // Reuses the smallest id already stored for the order when ValidaDataRow
                    // accepts the result.
                    var sql1 = "select min(id_integracao) id_integracao from arquivos_integracao_clickvita where os_serie = " + osSerieSql + " and os_num=" + osNumSql;
                    var row1 = execConsulta(sql1, banco);
                    if (ValidaDataRow(row1, "id_integracao"))
                    {
                        id_integracao = row1["id_integracao"].ToString();
                    }
                    else
                    {
                        // Otherwise draws GUIDs until one is not used by any row, then stamps it
                        // on every row of the order regardless of status.
                        id_integracao = Guid.NewGuid().ToString();
                        var sql2 = "select count(*) total from arquivos_integracao_clickvita where id_integracao='" + id_integracao + "'";

                        var row2 = execConsulta(sql2, banco);
                        while (!row2["total"].ToString().Trim().Equals("0"))
                        {
                            id_integracao = Guid.NewGuid().ToString();
                            sql2 = "select count(*) total from arquivos_integracao_clickvita where id_integracao='" + id_integracao + "'";
                            row2 = execConsulta(sql2, banco);
                        }
                        banco.Execute("UPDATE arquivos_integracao_clickvita SET id_integracao='" + id_integracao + "' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql);
                    }
                }
                else
                {
                    id_integracao = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().id_integracao.ToString().Trim();
                }

                var osStr = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().OsStr;
                // The sector row gives str_str_cod, a linked sector that takes precedence when
                // filled, and str_cod, which replaces osStr.
                var setor = buscarUnidadeSetor(osStr, banco);
                var setordr = setor["str_str_cod"].ToString().Trim();
                osStr = setor["str_cod"].ToString().Trim();

                if (setordr != null && setordr.Length > 0)
                {
                    // Buscar gcc do setor informado
                    var gccDr = buscarUnidadeGcc(setordr, banco);
                    // A linked sector without gcc configuration marks every non-FINALIZADO row of
                    // the order as ERRO and logs SETOR NAO CADASTRADO, then stops; nothing else is
                    // queued.
                    if (gccDr == null)
                    {
                        var date = DateTime.Now;
                        string data = date.ToString("yyyy-MM-dd HH:mm:ss");
                        var update = "UPDATE arquivos_integracao_clickvita SET status ='ERRO' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql + " and status <> 'FINALIZADO'";
                        banco.Execute(update);
                        // The log row takes item, exam, sector and patient from the first queue
                        // entry of the order only.
                        var insert = "INSERT INTO logs_integracao_clickvita (id, os_serie, os_num, os_smm_num, rcl_cod, os_str, pac,\tdthr_log, passo) VALUES ('" + Guid.NewGuid() + "', " +
                            osSerieSql + ", " + osNumSql + ", " +
                            NumeroSql(minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().OsSmmNUm) + ", '" +
                            EscaparSql(minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().RclCod) + "', '" +
                            EscaparSql(minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().OsStr) + "', '" +
                            EscaparSql(minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().pac_cod) + "', '" +
                            data + "', 'SETOR NAO CADASTRADO: " + EscaparSql(setordr) + "')";

                        banco.Execute(insert);
                        return;
                    }
                    else
                    {
                        // Processing continues with the sector named by the linked sector's gcc.
                        osStr = gccDr["gcc_str_cod"].ToString();
                        var empDr = buscarUnidadeSetor(osStr, banco);
                        empDr["str_emp_cod"].ToString().Trim();

                    }
                }
                else
                {
                    // Buscar gcc default
                    var gccDr = buscarEmpresaDefault(banco);
                    // Without a linked sector, the default company's gcc sector is used.
                    setordr = gccDr["gcc_str_cod"].ToString();
                    osStr = gccDr["gcc_str_cod"].ToString();
                    var empDr = buscarUnidadeSetor(osStr, banco);
                    empDr["str_emp_cod"].ToString().Trim();
                }

                // Buscar gcc
                var gcc = buscarUnidadeGcc(osStr, banco);
                var unitid = gcc["config_unitid"].ToString().Trim();
                if (unitid == null)
                {
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='Informar UNITID' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql);
                    Constantes.WriteLineLog("UnitId nao configurado. os_serie = " + item.OsSerie + " os_num = " + item.OsNum);
                    return;
                }
                // A blank unit id marks all rows of the order with 'Informar UNITID' and stops
                // before any credential or payload work.
                if (unitid.Trim().Length == 0)
                {
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='Informar UNITID' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql);
                    Constantes.WriteLineLog("UnitId nao configurado. os_serie = " + item.OsSerie + " os_num = " + item.OsNum);
                    return;
                }
                // Set when either credential is newly generated, so both are written back
                // together.
                bool updateProt = false;
                var protocol_identifier = "";
                if (minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_identifier.ToString().Trim().Length == 0)
                {
                    // Prefix, series, number and the next PIC counter value are concatenated; for
                    // example prefix AB, series 1, number 2345 and counter 7 give AB123457.
                    protocol_identifier = gcc["config_prefixo"].ToString().Trim() + item.OsSerie.ToString().Trim() + item.OsNum.ToString().Trim() + getNumeradorCntByTipo("PIC", 0).ToString().Trim();
                    updateProt = true;
                }
                else
                {
                    protocol_identifier = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_identifier.ToString().Trim();
                }

                var protocol_password = "";
                if (minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_password.ToString().Trim().Length == 0)
                {
                    // A new password is the unit id followed by eight random digits.
                    protocol_password = unitid + System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000000).ToString("D8");
                    updateProt = true;
                }
                else
                {
                    protocol_password = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_password.ToString().Trim();
                }

                if (updateProt)
                {
                    // Both credentials are written to the osm row, even when only one of them was
                    // generated.
                    banco.Execute("update osm set osm_click_prot_id='" + EscaparSql(protocol_identifier) + "', osm_click_prot_senha='" + EscaparSql(protocol_password) + "' where osm_serie=" + osSerieSql + " and\tosm_num=" + osNumSql);
                }

                var cod_instituicao = gcc["config_cod_instituicao"].ToString().Trim();

                foreach (var itSmm in lSmmNumsPendentes)
                {
                    // Stamps id and credentials on the claimed rows and advances them only from
                    // PROCESSANDO(1).
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='PROCESSANDO(2)', id_integracao='" + EscaparSql(id_integracao) + "', protocol_identifier= '" + EscaparSql(protocol_identifier) + "', protocol_password='" + EscaparSql(protocol_password) + "' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql + " and os_smm_num = " + NumeroSql(itSmm) + " and status ='PROCESSANDO(1)'");
                }


                // Counts queue entries only, so items found only in the table are not included in
                // this total.
                var qtItensOs = minhaLista.Where(d => d.OsSerie == item.OsSerie && d.OsNum == item.OsNum).Count();
                var sqlOs1 = "select osm_dthr, osm_cnv, osm_pln_cod from osm where osm_serie = " + osSerieSql + " and osm_num=" + osNumSql;
                var rowOs1 = execConsulta(sqlOs1, banco);
                var dtemissao = rowOs1["osm_dthr"].ToString();
                var convenio = rowOs1["osm_cnv"].ToString();
                var plano = rowOs1["osm_pln_cod"].ToString();



                // The agreement/plan row drives the financial hold checks and is passed to each
                // exam payload.
                var drcnvplano = getDrCnvPlano(plano, convenio);

                List<string> itensRetidos = new List<string>();

                //Verifica se OS tem Pendência Financeira;
                var PendenciaFinanceiraOs = GetPendenciaFinanceiraOS(item.OsSerie, item.OsNum, drcnvplano);
                //Verifica se Itens devem ser liberados na OS
                var PendenciaFinanceiraItensOs = getPendenciaFinanceiraItensOs(drcnvplano, minhaLista, item.OsSerie, item.OsNum); // Key Os_smm_num Value Liberar se Ok
                // Blank PDF used as the header's file content.
                var pdfBranco = Constantes.getPdfBase64EmBranco();
                var pac_cod = minhaLista
                    .Where(c => c.OsSerie.Equals(item.OsSerie) && c.OsNum.Equals(item.OsNum))
                    .FirstOrDefault().pac_cod.Trim();

                // Patient data is read for the patient of the first queue entry of the order.
                var sqlPaciente = "select pac_reg, pac_nome, pac_sexo, pac_email, pac_nasc, pac_numrg, pac_numcpf, pac_numrg_uf" +
                                             ", pac_fone, pac_flag_social, pac_nome_social" +
                                             " from pac where pac_reg = '" + EscaparSql(pac_cod) + "'";
                var rowPaciente = execConsulta(sqlPaciente, banco);
                // Only queue entries are sent; they are ordered as strings, so item 10 sorts
                // before item 2.
                var itemsEnvio = minhaLista
                .Where(y => y.OsSerie.Equals(item.OsSerie) && y.OsNum.Equals(item.OsNum))
                .OrderBy(x => x.OsSmmNUm).ToList();

                // One physician/file row per item, used only by the header payload.
                List<DataRow> lrclDt = new List<DataRow>();
                foreach (var it in itemsEnvio)
                {
                    var dr = GetMedicosEBase64Exame(it.OsSerie, it.OsNum, it.OsSmmNUm);
                    lrclDt.Add(dr);
                }

                var payload = getPayload(unitid, id_integracao, protocol_identifier, protocol_password, cod_instituicao, qtItensOs, dtemissao, pdfBranco, rowPaciente, lrclDt, null);

                foreach (var itSmm in lSmmNumsPendentes)
                {
                    // Advances claimed rows from PROCESSANDO(2) to PROCESSANDO(3).
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='PROCESSANDO(3)' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql + " and os_smm_num = " + NumeroSql(itSmm) + " and status ='PROCESSANDO(2)'");
                }
                var listaItensOs = new List<ItemOs>();

                var lSmmch = new List<string>();
                // Order status starts as L and becomes RF once any item has a retention number.
                string status_os = "L";
                foreach (var itemExame in itemsEnvio)
                {
                    var oscod = itemExame.RclCod.ToString().Trim();
                    var rclTpCod = itemExame.RclTpCod.ToString().Trim();
                    var sqlRegistro = "select smk_cod_tuss, smk_cod, smk_nome, rcl_stat, rcl_dthr_digit, rcl_dthr_lib, smm.smm_cod_amostra, smm.smm_tpcod " +
                                              " from smk inner join rcl on rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo " +
                                              " inner join smm on smm.smm_cod = smk.smk_cod and smm.smm_tpcod = smk.smk_tipo and smm.smm_osm = rcl_osm and smm_osm_serie = rcl_osm_serie and smm.smm_num = rcl_smm " +
                                              " where rcl_osm_serie=" + NumeroSql(itemExame.OsSerie) + " and rcl_osm=" + NumeroSql(itemExame.OsNum) + " and rcl_smm=" + NumeroSql(itemExame.OsSmmNUm);
                    // Exam code, TUSS code, name, result status and sample data for this single
                    // item.
                    var rowSmk = execConsulta(sqlRegistro, banco);
                    var isLaudoPendente = false;
                    // Looks for the item key by its whole number. A "P" value here counts as a
                    // hold and blanks the file.
                    if (PendenciaFinanceiraItensOs.Count > 0)
                    {
                        var res = PendenciaFinanceiraItensOs.Where(k => k.Key.Trim().Equals(itemExame.OsSmmNUm.Trim())).FirstOrDefault();
                        isLaudoPendente = res.Value.Equals("P");
                    }

                    var diligenciamento = "";
                    var Situacao_laudo = "";
                    // diligenciamento and Situacao_laudo are filled here and checked in the holds
                    // below.
                    GetDiligenciamento(itemExame.OsSerie.Trim(), itemExame.OsNum.Trim(), itemExame.OsSmmNUm.Trim(), out diligenciamento, out Situacao_laudo);
                    var DrMedico = GetMedicosEBase64Exame(itemExame.OsSerie, itemExame.OsNum, itemExame.OsSmmNUm);
                    var id_integracao_item = "";
                    if (DrMedico["id_integracao_item"].ToString().Trim().Length == 0)
                    {
                        // A new item id joins institution, unit, order id, next ICI counter value
                        // and exam code; for example 10, 77, 5, 42 and HEM give
                        // SMART_10_77_5_42_HEM.
                        id_integracao_item = "SMART_" + cod_instituicao + "_" + unitid + "_" + id_integracao + "_" + getNumeradorCntByTipo("ICI", 0).ToString() + "_" + rowSmk["smk_cod"].ToString().Trim();
                    }
                    else
                    {
                        id_integracao_item = DrMedico["id_integracao_item"].ToString().Trim();
                    }

                    // Stores the item id only while the row is still in PROCESSANDO(3).
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET id_integracao_item='" + EscaparSql(id_integracao_item) + "' WHERE os_serie = " + NumeroSql(itemExame.OsSerie) + " and os_num=" + NumeroSql(itemExame.OsNum) + " and os_smm_num=" + NumeroSql(itemExame.OsSmmNUm) + " and status ='PROCESSANDO(3)'");
                    // RF when the result has a retention number, otherwise L.
                    var statusItem = DrMedico["rcl_ret_num"].ToString().Trim().Length > 0 ? "RF" : "L";

                    if (statusItem.Equals("RF"))
                    {
                        status_os = statusItem;
                    }

                    // Each of the following checks can force DU and swap the file for a blank PDF;
                    // none resets the status, so one hold is enough to keep the item DU.
                    if (PendenciaFinanceiraOs | isLaudoPendente)
                    {
                        statusItem = "DU";
                        DrMedico["arquivo"] = Constantes.getPdfBase64EmBranco();
                    }

                    // Diligence codes C or E, and situation B below, are also recorded in lSmmch
                    // so the log row gets the diligence note.
                    if (diligenciamento.Equals("C") | diligenciamento.Equals("E"))
                    {
                        statusItem = "DU";
                        DrMedico["arquivo"] = Constantes.getPdfBase64EmBranco();
                        lSmmch.Add(itemExame.OsSmmNUm.Trim());
                    }

                    if (Situacao_laudo.Equals("B"))
                    {
                        statusItem = "DU";
                        DrMedico["arquivo"] = Constantes.getPdfBase64EmBranco();
                        lSmmch.Add(itemExame.OsSmmNUm.Trim());
                    }

                    // Confidential exams are sent without their file.
                    if (DrMedico["smk_ind_sigiloso"].ToString().Trim().Equals("S"))
                    {
                        statusItem = "DU";
                        DrMedico["arquivo"] = Constantes.getPdfBase64EmBranco();
                    }

                    // Exams flagged N for web release are sent without their file.
                    if (DrMedico["smk_ind_web_laudo"].ToString().Trim().Equals("N"))
                    {
                        statusItem = "DU";
                        DrMedico["arquivo"] = Constantes.getPdfBase64EmBranco();
                    }

                    // With flag C, the file is withheld only when the conclusion is A or ?.
                    if (DrMedico["smk_ind_web_laudo"].ToString().Trim().Equals("C"))
                    {
                        if (DrMedico["rcl_conclusao"].ToString().Trim().Equals("A") || DrMedico["rcl_conclusao"].ToString().Trim().Equals("?"))
                        {
                            statusItem = "DU";
                            DrMedico["arquivo"] = Constantes.getPdfBase64EmBranco();
                        }
                    }

                    // Held items are collected for the header status and for the header's item
                    // list.
                    if (statusItem.Equals("DU"))
                    {
                        itensRetidos.Add(itemExame.OsSmmNUm.Trim());
                    }

                    var itenExamePayload = getPayloadExame(statusItem, unitid, id_integracao, id_integracao_item, cod_instituicao, qtItensOs, dtemissao, rowSmk, drcnvplano, DrMedico);
                    // Keeps the payload with the release time and queue id needed for the inserts
                    // after queuing.
                    listaItensOs.Add(new ItemOs { OsSmmNUm = itemExame.OsSmmNUm.Trim(), rcl_dthr_lib = itemExame.rcl_dthr_lib.Trim(), Id = itemExame.Id.Trim(), json = itenExamePayload });

                }
                foreach (var itSmm in lSmmNumsPendentes)
                {
                    // Marks rows from PROCESSANDO(3) as CONCATENANDOLAUDOS before the queue rows
                    // are written.
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='CONCATENANDOLAUDOS' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql + " and os_smm_num = " + NumeroSql(itSmm) + " and status ='PROCESSANDO(3)'");
                }

                // The header is DU if any item is held, otherwise RF if any item had a retention
                // number, otherwise L.
                payload.information.report.status = itensRetidos.Count > 0 ? "DU" : status_os;
                string itensCabecalho = "";
                // itensCabecalho lists the items that were not withheld, each followed by a comma, for
                // example "3,5,". When every item is withheld, the list is refilled with all items
                // so the header is still queued. It is empty only when there are no items at all.
                if (itensRetidos.Count > 0)
                {
                    foreach (var itemExame in itemsEnvio)
                    {
                        if (itensRetidos.Where(x => x.Equals(itemExame.OsSmmNUm)).Count() == 0)
                        {
                            itensCabecalho += itemExame.OsSmmNUm + ",";
                        }
                    }
                }
                else
                {
                    foreach (var itemExame in itemsEnvio)
                    {
                        itensCabecalho += itemExame.OsSmmNUm + ",";
                    }
                }
                if (itensCabecalho.Length == 0 && itensRetidos.Count() == itemsEnvio.Count())
                {
                    foreach (var itemExame in itemsEnvio)
                    {
                        itensCabecalho += itemExame.OsSmmNUm + ",";
                    }
                }

                // Empty only when the order has no queue items, which sends it to the SEM_DADOS
                // branch.
                if (itensCabecalho.Length > 0)
                {
                    // Copy taken before table items are appended, so the EXAM cleanup below covers
                    // only the items sent now.
                    string smms = itensCabecalho;
                    // Items already finalized or being concatenated are appended to the header
                    // list; for example "3,5," plus item 2 gives "3,5,2,".
                    var sql_emcM = "select os_smm_num FROM arquivos_integracao_clickvita WHERE os_serie = " + osSerieSql + " AND os_num = " + osNumSql + " and status in ('FINALIZADO','CONCATENANDOLAUDOS')";
                    var dados_adicionados = execConsultaDados(sql_emcM, banco);
                    if (dados_adicionados != null)
                    {
                        var adicionadosAoCabecalho = itensCabecalho.Split(',').Where(x => x.Trim().Length > 0);
                        foreach (System.Data.DataRow dr in dados_adicionados.Tables[0].Rows)
                        {
                            string smm = dr["os_smm_num"].ToString().Trim();
                            if (adicionadosAoCabecalho.Where(x => x == smm).Count() == 0)
                            {
                                itensCabecalho += smm + ",";
                            }
                        }
                    }
                    // Deleting first keeps a single HEAD and a single BASE64 row per order.
                    var deleteh = "DELETE FROM arq_intconc_clickvita WHERE os_serie = " + osSerieSql + " AND os_num=" + osNumSql + " and tipo in ('HEAD','BASE64')";
                    banco.Execute(deleteh);
                    var date = DateTime.Now;
                    string data = date.ToString("yyyy-MM-dd HH:mm:ss");
                    // A failed header insert is only logged; the BASE64 and EXAM rows are still
                    // inserted.
                    try
                    {
                        // The header payload is serialized to JSON, UTF-8 encoded and stored as
                        // Base64 text.
                        var insertH = "INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, dt_integracao, status, tipo, arquivo) values ('" + Guid.NewGuid() + "',"
                        + osSerieSql + "," + osNumSql + ",'" + EscaparSql(itensCabecalho) + "','" + data + "','PENDENTE', 'HEAD','" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(payload))) + "')";
                        banco.Execute(insertH);
                    }
                    catch (Exception erh)
                    {
                        UtilSmart.RegistrarLogErroWindows("Erro inserir cabeçalho:" + erh.Message + " " + payload.ToString());
                    }

                    // The BASE64 row starts with a NULL file and carries the same item list as the
                    // header.
                    var insert = "INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, dt_integracao, status, tipo, arquivo) values ('" + Guid.NewGuid() + "',"
                    + osSerieSql + "," + osNumSql + ",'" + EscaparSql(itensCabecalho) + "','" + data + "','PENDENTE', 'BASE64',NULL)";
                    banco.Execute(insert);

                    // Removes earlier EXAM rows of each current item so that the inserts below
                    // leave one row per item.
                    foreach (var smmEnvio in smms.Split(',').Where(x => x.Trim().Length > 0))
                    {
                        var sql_smmEnv = "select count(os_smm_nums) total FROM arq_intconc_clickvita WHERE os_serie = " + osSerieSql + " AND os_num = " + osNumSql + " and os_smm_nums='" + EscaparSql(smmEnvio) + "'";
                        var row_smmEnv = execConsulta(sql_smmEnv);
                        if (row_smmEnv != null && int.Parse(row_smmEnv["total"].ToString()) > 0)
                        {
                            //Deleta caso smm seja existente para reinserir
                            deleteh = "DELETE FROM arq_intconc_clickvita WHERE os_serie = " + osSerieSql + " AND os_num=" + osNumSql + " and os_smm_nums='" + EscaparSql(smmEnvio) + "' and tipo in ('EXAM')";
                            banco.Execute(deleteh);
                        }
                    }

                    // Every sent item gets an EXAM row, held ones included, with their blank-file
                    // payload.
                    foreach (var itensOsInserir in listaItensOs)
                    {

                        var insertExam = "INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, dt_integracao, status, tipo, arquivo) values ('" + Guid.NewGuid() + "',"
                        + osSerieSql + "," + osNumSql + ",'" + EscaparSql(itensOsInserir.OsSmmNUm) + "','" + data + "','PENDENTE', 'EXAM','" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(itensOsInserir.json)) + "')";
                        banco.Execute(insertExam);
                    }
                    // Fim Inserir head e arquivo em branco
                }
                else
                {
                    // No items to send: all rows of the order become SEM_DADOS.
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='SEM_DADOS' WHERE os_serie = " + osSerieSql + " and os_num=" + osNumSql);
                    Constantes.WriteLineLog("Sem dados para integrar OS: " + item.OsNum + " e serie:" + item.OsSerie);
                    return;
                }
                var dateAux = DateTime.Now;
                // The timestamp is formatted as dd/MM/yyyy and parsed back with that same format.
                // rcl_dthr_lib must be parseable, or the exception stops the remaining log
                // inserts.
                string dataAux = dateAux.ToString("dd/MM/yyyy HH:mm:ss");
                // Writes one log row per sent item with its observations.
                foreach (var itensOs in listaItensOs)
                {
                    var Obs = "";
                    // When the item has no entry, the default pair has a null Value, which the
                    // null check handles.
                    KeyValuePair<string, string> res = PendenciaFinanceiraItensOs.Where(k => k.Key.Trim().Equals(itensOs.OsSmmNUm.Trim())).FirstOrDefault();
                    if ((res.Value != null && res.Value.Equals("P")) | PendenciaFinanceiraOs)
                    {
                        Obs = Obs + Constantes.PENDENCIA_FINANCEIRA() + ";";
                    }

                    if (lSmmch.Where(x => x.Equals(itensOs.OsSmmNUm)).Count() > 0)
                    {
                        Obs = Obs + Constantes.PENDENCIA_DILIGENCIAMENTO() + ";";
                    }

                    if (Obs.Length > 0)
                    {
                        // Drops the trailing separator, so "A;B;" becomes "A;B".
                        Obs = Obs.Substring(0, Obs.Length - 1);
                    }

                    // Both dates are rewritten as yyyy-MM-dd HH:mm:ss; rcl_dthr_lib is parsed with
                    // the current culture.
                    var insertArqRegistrados = "INSERT INTO arq_integrados_clickvita (id, os_serie, os_num, os_smm_num, rcl_dthr_lib, dt_integracao, obs, id_arquivo) values ('" + Guid.NewGuid() + "', " +
                            osSerieSql + ", " + osNumSql + ", " + NumeroSql(itensOs.OsSmmNUm) + ", '" +
                            DateTime.Parse(itensOs.rcl_dthr_lib).ToString("yyyy-MM-dd HH:mm:ss") + "', '" +
                            DateTime.ParseExact(dataAux, "dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture).ToString("yyyy-MM-dd HH:mm:ss") + "', '" + EscaparSql(Obs) + "', '" + EscaparSql(itensOs.Id) + "')";
                    banco.Execute(insertArqRegistrados);
                }

                Constantes.WriteLineLog("Adicionado na fila para gerar o laudo concatenado: OS: " + item.OsNum + " e serie:" + item.OsSerie);
                return;
            }
            catch (Exception ex)
            {
                // Rows keep whatever status they had reached, for example PROCESSANDO(2), when the
                // failure occurs.
                lErro = true;
                sErro = ex.Message;
                Constantes.LogArquivoLocal("Erro EnviarLaudoServico.LaudoService._ienviaLaudo.EnviarLaudos:", ex.Message, ex.StackTrace.ToString());
                UtilSmart.RegistrarLogErroWindows(ex.Message);
                return;
            }
            finally
            {
                // Interlocked updates the caller's counter atomically, since several orders may be
                // processed in parallel.
                System.Threading.Interlocked.Decrement(ref contadorParalelos);
                sw1.Stop();
                if (lErro)
                {
                    // Elapsed time is reported in whole seconds, rounded.
                    Console.WriteLine(string.Format("[02] - IntegrarLaudo->BuscarLaudos_listaOs_EnviarLaudos: ##ERRO## - {0} - {1} - final -> {2} | osnum: {3} - serie: {4} - itens: {5}", sErro, DateTimeOffset.Now, (int)Math.Round(sw1.Elapsed.TotalSeconds), item.OsNum, item.OsSerie, lSmmNums));
                    UtilSmart.RegistrarLogErroWindows(string.Format("[02] - IntegrarLaudo->BuscarLaudos_listaOs_EnviarLaudos: ##ERRO## - {0} - {1} - final -> {2} | osnum: {3} - serie: {4} - itens: {5}", sErro, DateTimeOffset.Now, (int)Math.Round(sw1.Elapsed.TotalSeconds), item.OsNum, item.OsSerie, lSmmNums));
                }
                else
                {
                    Console.WriteLine(string.Format("[02] - IntegrarLaudo->BuscarLaudos_listaOs_EnviarLaudos: final -> {0} | osnum: {1} - serie: {2} - itens: {3}", (int)Math.Round(sw1.Elapsed.TotalSeconds), item.OsNum, item.OsSerie, lSmmNums));
                    UtilSmart.RegistrarLogWindows(string.Format("[02] - IntegrarLaudo->BuscarLaudos_listaOs_EnviarLaudos: final -> {0} | osnum: {1} - serie: {2} - itens: {3}", (int)Math.Round(sw1.Elapsed.TotalSeconds), item.OsNum, item.OsSerie, lSmmNums));
                }
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; for example
        /// O'Neil becomes O''Neil, and null stays null.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Returns the trimmed invariant-culture text only if it parses as a decimal with optional
        /// sign and decimal point; " 12 " gives "12", "-3.5" passes, and "1,000", "1e3" and null
        /// throw FormatException. The text is returned unchanged, so "007" stays "007".
        /// </summary>
        private static string NumeroSql(object valor)
        {
            var texto = Convert.ToString(valor, CultureInfo.InvariantCulture)?.Trim();
            if (!decimal.TryParse(texto, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _))
            {
                throw new FormatException("Valor numerico invalido: " + texto);
            }
            return texto;
        }
    }
}
