/*
 * Prepares one grouped OS for sending without attaching a document. It assigns an integration id,
 * resolves the unit configuration, and creates or reuses the protocol identifier and password. It
 * then builds the header payload and one payload per exam, and stores them base64-encoded as HEAD
 * and EXAM rows in the concatenation table. Exam rows move from AGD_PROCESSAMENTO through
 * PROCESSANDO(1), (2) and (3) to CONCATENANDOLAUDOS, the status EnviarLaudosConcatenados picks up;
 * early exits leave ERRO, Informar UNITID or SEM_DADOS instead.
 */
using Newtonsoft.Json;
using PxLibrary.Dados;
using PxLibrary.Util;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Entidade.Receiver;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using static Resultado.TELBELOR.Modelos.Constantes;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {

        /// <summary>
        /// Every UPDATE filters on the previous stage, so exam rows that were not at
        /// AGD_PROCESSAMENTO when this run began never advance. Per-OS values such as the
        /// integration id, patient code and protocol pair are read from the first queue row of this
        /// OS.
        /// </summary>
        public void MontaLaudosSemPDF(OsAgrupada item,
            List<FilaEnvioClickvita> minhaLista,
            string urlReq,
            string urlExame,
            int tempoParaProcessarMinutos,
            int totalProcessosParalelos)
        {

            Smart banco = _iconexaoDB.getInstacia();
            List<string> smmNumbers;
            string id_integracao;

            WriteLineLog("Inicio do processo Monta Laudo sem PDF");

            WriteLineLog("Processando Série: " + item.OsSerie + " OS: " + item.OsNum);
            // Exam numbers from the queue plus every exam row already stored for this OS,
            // deduplicated below, so earlier exams of the same OS are included in each status
            // UPDATE too.
            smmNumbers = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).Select(x => x.OsSmmNUm).ToList();

            string sqlExame = "select os_smm_num from arquivos_integracao_clickvita where os_serie=" + item.OsSerie + " and	os_num=" + item.OsNum;

            foreach (DataRow dr in banco.getDataSet(sqlExame).Tables[0].Rows)
            {
                smmNumbers.Add(dr["os_smm_num"].ToString().Trim());
            }
            smmNumbers = smmNumbers.Distinct().ToList();
            foreach (var smm_num_item in smmNumbers)
            {
                banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='PROCESSANDO(1)' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and os_smm_num= " + smm_num_item + " and status = 'AGD_PROCESSAMENTO'");
            }

            // The integration id comes from the queue row when present, otherwise from the
            // smallest id stored for the OS. Failing both, a new GUID is drawn until no row uses
            // it and is written on every row of the OS, so all its exams share one id.
            id_integracao = "";
            ///buscar id_integracao da os agrupada
            if (minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().id_integracao.ToString().Trim().Length == 0)
            {
                var sqlSelectIntecacao = "select min(id_integracao) id_integracao from arquivos_integracao_clickvita where os_serie = " + item.OsSerie + " and os_num=" + item.OsNum;
                var resultIntegracao = execConsulta(sqlSelectIntecacao, banco);

                if (ValidaDataRow(resultIntegracao, "id_integracao"))
                {
                    id_integracao = resultIntegracao["id_integracao"].ToString();
                }
                else
                {
                    //gerar um guid e validar se nao existe na tabela
                    id_integracao = Guid.NewGuid().ToString();
                    var sqlSelectIntecacaoExiste = "select count(*) total from arquivos_integracao_clickvita where id_integracao='" + id_integracao + "'";
                    var resultIntegracaoExiste = execConsulta(sqlSelectIntecacaoExiste, banco);
                    while (!resultIntegracaoExiste["total"].ToString().Trim().Equals("0"))
                    {
                        //se existir gerar outro guid
                        id_integracao = Guid.NewGuid().ToString();
                        sqlSelectIntecacaoExiste = "select count(*) total from arquivos_integracao_clickvita where id_integracao='" + id_integracao + "'";
                        resultIntegracaoExiste = execConsulta(sqlSelectIntecacaoExiste, banco);
                    }
                    // atualizat id integracao na fila
                    banco.Execute("UPDATE arquivos_integracao_clickvita SET id_integracao='" + id_integracao + "' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum);
                }
            }
            else
            {
                id_integracao = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().id_integracao.ToString().Trim();
            }


            var osStr = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().OsStr;

            DataRow resultUnidSetor;
            // The OS sector row gives str_str_cod; when it is set, that code's unit configuration
            // must exist, and if it does not, every unfinished row becomes ERRO and a
            // sector-not-registered log step is written before returning.
            var setor = buscarUnidadeSetor(osStr, banco);
            var codSetor = setor["str_str_cod"].ToString().Trim();
            osStr = setor["str_cod"].ToString().Trim();
            if (codSetor != null && codSetor.Length > 0)
            {
                resultUnidSetor = buscarUnidadeGcc(codSetor, banco);
                if (resultUnidSetor == null)
                {
                    var dt = System.DateTime.Now;
                    var dtStr = dt.ToString("yyyy-MM-dd HH:mm:ss");
                    var sqlUpdate = "UPDATE arquivos_integracao_clickvita SET status ='ERRO' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status <> 'FINALIZADO'";
                    banco.Execute(sqlUpdate);
                    sqlUpdate = "INSERT INTO logs_integracao_clickvita (id, os_serie, os_num, os_smm_num, rcl_cod, os_str, pac,\t" +
                                           "dthr_log, passo) VALUES ('" + Guid.NewGuid().ToString() + "', " + item.OsSerie.ToString() + ", " + item.OsNum.ToString() + ", " +
                                           minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().OsSmmNUm + ", '" +
                                           minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().RclCod + "', '" +
                                           minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().OsStr + "', '" +
                                           minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().pac_cod + "', '" +
                                           dtStr + "', 'SETOR NAO CADASTRADO: " + codSetor + "')";
                    banco.Execute(sqlUpdate);
                    return;
                }
                osStr = resultUnidSetor["gcc_str_cod"].ToString();
                var codEmp = buscarUnidadeSetor(osStr, banco)["str_emp_cod"].ToString().Trim();
            }
            else
            {
                // Without a str_str_cod the default company's sector supplies both values.
                var empDefault = buscarEmpresaDefault(banco);
                codSetor = empDefault["gcc_str_cod"].ToString();
                osStr = empDefault["gcc_str_cod"].ToString();
                var setorOrigem = buscarUnidadeSetor(osStr, banco);
                var codEmp = setorOrigem["str_emp_cod"].ToString().Trim();
            }

            // This unit configuration row supplies unitId, the protocol prefix and the institution
            // id used below.
            var resultConfigUnit = buscarUnidadeGcc(osStr, banco);

            var unitId = resultConfigUnit["config_unitid"].ToString().Trim();
            if (unitId == null)
            {
                var sqlUpdate = "UPDATE arquivos_integracao_clickvita SET status ='Informar UNITID' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum;
                banco.Execute(sqlUpdate);
                WriteLineLog("UnitId nao configurado. os_serie = " + item.OsSerie + " os_num = " + item.OsNum);
                return;
            }
            // A blank unitId stops processing with status Informar UNITID on all rows of the OS.
            if (unitId.Trim().Length == 0)
            {
                var sqlUpdate = "UPDATE arquivos_integracao_clickvita SET status ='Informar UNITID' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum;
                banco.Execute(sqlUpdate);
                WriteLineLog("UnitId nao configurado. os_serie = " + item.OsSerie + " os_num = " + item.OsNum);
                return;
            }


            // pcc_atualizar is set when either protocol value is generated here, and both values
            // are then written to the osm row in one UPDATE.
            var pcc_atualizar = false;
            var protocol_identifier = "";

            if (minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_identifier.ToString().Trim().Length == 0)
            {
                // Prefix, series, OS number and the next PIC counter value are concatenated:
                // prefix AB, series 1, OS 2345 and counter 17 give AB1234517.
                var PIC = resultConfigUnit["config_prefixo"].ToString().Trim() + item.OsSerie.ToString().Trim() + item.OsNum.ToString().Trim() + getNumeradorCntByTipo("PIC").ToString().Trim();
                protocol_identifier = PIC;
                pcc_atualizar = true;
            }
            else
            {
                protocol_identifier = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_identifier.ToString().Trim();
            }

            var protocol_password = "";
            if (minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_password.ToString().Trim().Length == 0)
            {
                // The password is unitId followed by the next PCC counter value, e.g. unit U9 and
                // counter 40 give U940.
                var PCC = unitId + getNumeradorCntByTipo("PCC").ToString().Trim();
                protocol_password = PCC;
                pcc_atualizar = true;
            }
            else
            {
                protocol_password = minhaLista.Where(w => w.OsSerie.Equals(item.OsSerie) && w.OsNum.Equals(item.OsNum)).FirstOrDefault().protocol_password.ToString().Trim();
            }

            if (pcc_atualizar)
            {
                var sqlAtualizaOSM = "update osm set osm_click_prot_id='" + protocol_identifier + "', osm_click_prot_senha='" + protocol_password + "' where osm_serie=" + item.OsSerie + " and	osm_num=" + item.OsNum;
                banco.Execute(sqlAtualizaOSM);
            }

            var id_instituicao = resultConfigUnit["config_cod_instituicao"].ToString().Trim();

            foreach (var smm_num_item in smmNumbers)
            {
                // The second stage also stamps the integration id and the protocol pair on each
                // row still at PROCESSANDO(1).
                banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='PROCESSANDO(2)', id_integracao='" + id_integracao + "', protocol_identifier= '" + protocol_identifier + "', protocol_password='" + protocol_password + "' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and os_smm_num = " + smm_num_item + " and status ='PROCESSANDO(1)'");
            }
            // versao is the number of queue rows for this OS, e.g. 3 exams give 3, and it goes
            // into the header and every exam payload.
            var versao = minhaLista.Where(d => d.OsSerie == item.OsSerie && d.OsNum == item.OsNum).Count();
            var sqlOsm = "select osm_dthr, osm_cnv, osm_pln_cod from osm where osm_serie = " + item.OsSerie + " and osm_num=" + item.OsNum;
            var resultOsm = execConsulta(sqlOsm, banco);

            var osm_dthr = resultOsm["osm_dthr"].ToString();
            var osm_cnv = resultOsm["osm_cnv"].ToString();
            var osm_pln_cod = resultOsm["osm_pln_cod"].ToString();
            var result_dr_cnv_plano = getDrCnvPlano(osm_pln_cod, osm_cnv);

            var respValidacaoAssinatura = new List<string>();
            var nomeAssinador = "";

            var pac_cod_reg = minhaLista.Where(c => c.OsSerie.Equals(item.OsSerie) && c.OsNum.Equals(item.OsNum)).FirstOrDefault().pac_cod.Trim();
            var sql_medico_pac = "select pac_reg, pac_nome, pac_sexo, pac_email, pac_nasc, pac_numrg, pac_numcpf, pac_numrg_uf, pac_fone, pac_flag_social, pac_nome_social from pac where pac_reg = '" + pac_cod_reg + "'";
            var res_medico_pac = execConsulta(sql_medico_pac, banco);

            // Exams are sorted by exam number as strings, so "10" comes before "9"; payloads and
            // the smm_nums list follow this order.
            var listaSmm = minhaLista.Where(y => y.OsSerie.Equals(item.OsSerie) && y.OsNum.Equals(item.OsNum)).OrderBy(x => x.OsSmmNUm).ToList();
            var exames = new List<DataRow>();
            foreach (var smm_ in listaSmm)
            {
                var res_download_exame = GetMedicosEBase64Exame(smm_.OsSerie, smm_.OsNum, smm_.OsSmmNUm);
                exames.Add(res_download_exame);
            }

            // The header payload is built once from all exams; its report status is replaced
            // further down.
            var reqWS = getPayload(unitId, id_integracao, protocol_identifier, protocol_password, id_instituicao, versao, osm_dthr, nomeAssinador, res_medico_pac, exames, item.RclStat);

            foreach (var smm_num in smmNumbers)
            {
                banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='PROCESSANDO(3)' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and os_smm_num = " + smm_num + " and status ='PROCESSANDO(2)'");
            }

            var exam_montados = new List<ItemOs>();
            var listaResultado = new List<string>();
            string link_doc_clickvita;
            string status_rcl = item.RclStat;

            foreach (var itemExame in listaSmm)
            {
                var rcl_cod = itemExame.RclCod.ToString().Trim();
                var rcl_tpcod = itemExame.RclTpCod.ToString().Trim();

                var sqlSelectCodTuss = "select smk_cod_tuss, smk_cod, smk_nome, rcl_stat, rcl_dthr_digit, rcl_dthr_lib, smm.smm_cod_amostra, smm.smm_tpcod from smk " +
                                        "inner join rcl on rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo " +
                                        "inner join smm on smm.smm_cod = smk.smk_cod and smm.smm_tpcod = smk.smk_tipo and smm.smm_osm = rcl_osm and smm_osm_serie = rcl_osm_serie and smm.smm_num = rcl_smm " +
                        "where rcl_osm_serie=" + itemExame.OsSerie.Trim() + " and rcl_osm=" + itemExame.OsNum.Trim() + " and rcl_smm=" + itemExame.OsSmmNUm.Trim();
                var resultCodTuss = execConsulta(sqlSelectCodTuss, banco);

                var diligenciamento = "";
                var applicable_medicalrecord_type = "";
                GetDiligenciamento(itemExame.OsSerie.Trim(), itemExame.OsNum.Trim(), itemExame.OsSmmNUm.Trim(), out diligenciamento, out applicable_medicalrecord_type);
                var resultMedico = GetMedicosEBase64Exame(itemExame.OsSerie, itemExame.OsNum, itemExame.OsSmmNUm);
                var reqExameWs = "";

                var status_fila = itemExame.status;

                // An exam that already has an item id keeps it. Otherwise a new one joins a fixed
                // prefix, the institution, the unit, the integration id, the next ICI counter
                // value and the exam code with underscores.
                if (resultMedico["id_integracao_item"].ToString().Trim().Length == 0)
                {
                    link_doc_clickvita = "SMART_" + id_instituicao + "_" + unitId + "_" + id_integracao + "_" + getNumeradorCntByTipo("ICI").ToString() + "_" + resultCodTuss["smk_cod"].ToString().Trim() ;
                }
                else
                {
                    link_doc_clickvita = resultMedico["id_integracao_item"].ToString().Trim();
                }

                // The item id is saved only on the row at PROCESSANDO(3).
                banco.Execute("UPDATE arquivos_integracao_clickvita SET id_integracao_item='" + link_doc_clickvita + "' WHERE os_serie = " + itemExame.OsSerie.Trim() + " and os_num=" + itemExame.OsNum.Trim() + " and os_smm_num=" + itemExame.OsSmmNUm.Trim() + " and status ='PROCESSANDO(3)'");

                reqExameWs = getPayloadExame(status_fila, unitId, id_integracao, link_doc_clickvita, id_instituicao, versao, osm_dthr, resultCodTuss, result_dr_cnv_plano, resultMedico);
                // Payloads stay in memory and are written to the concatenation table only after
                // every exam is built.
                exam_montados.Add(new ItemOs { OsSmmNUm = itemExame.OsSmmNUm.Trim(), rcl_dthr_lib = itemExame.rcl_dthr_lib.Trim(), Id = itemExame.Id.Trim(), json = reqExameWs });

            }
            foreach (var smm_num in smmNumbers)
            {
                // CONCATENANDOLAUDOS is the status EnviarLaudosConcatenados requires before it
                // posts.
                banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='CONCATENANDOLAUDOS' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and os_smm_num = " + smm_num + " and status ='PROCESSANDO(3)'");
            }

            //FIM
            reqWS.information.report.status = respValidacaoAssinatura.Count > 0 ? "DU" : status_rcl;

            // smm_nums is a comma list with a trailing comma, e.g. "3,4,". When the signature list
            // has entries, the report status is DU and only exams absent from that list go in;
            // otherwise every exam goes in.
            var smm_nums = "";
            if (respValidacaoAssinatura.Count > 0)
            {
                //preencher smm_nums apenas com exames validados
                foreach (var itemExame in listaSmm)
                {
                    if (respValidacaoAssinatura.Where(x => x.Equals(itemExame.OsSmmNUm)).Count() == 0)
                    {
                        smm_nums += itemExame.OsSmmNUm + ",";
                    }
                }
            }
            else
            {
                //montar laudo concatenado mesmo se nao tiver som assinatura digital
                foreach (var itemExame in listaSmm)
                {
                    smm_nums += itemExame.OsSmmNUm + ",";
                }
            }

            //montar laudo concatenado mesmo se nao tiver som assinatura digital
            if (smm_nums.Length == 0 && respValidacaoAssinatura.Count() == listaSmm.Count())
            {
                foreach (var itemExame in listaSmm)
                {
                    smm_nums += itemExame.OsSmmNUm + ",";
                }
            }

            // An empty smm_nums means there is nothing to send: rows become SEM_DADOS and no
            // concatenation rows are written.
            if (smm_nums.Length > 0)
            {
                // str_smm_nums keeps the list as built, before earlier exams are appended, and
                // drives the EXAM cleanup below.
                var str_smm_nums = smm_nums;

                //remover os ja alterados
                var str_sql_extras = "select os_smm_num FROM arquivos_integracao_clickvita WHERE os_serie = " + item.OsSerie + " AND os_num = " + item.OsNum + " and status in ('FINALIZADO','CONCATENANDOLAUDOS')";
                var sqlExtra = execConsultaDados(str_sql_extras, banco);
                if (sqlExtra != null)
                {
                    // Exams of this OS already at FINALIZADO or CONCATENANDOLAUDOS are appended to
                    // the header's list: "3,4," plus a finished exam 1 gives "3,4,1,".
                    var existentes = smm_nums.Split(',').Where(x => x.Trim().Length > 0);
                    foreach (DataRow dr in sqlExtra.Tables[0].Rows)
                    {
                        string smm = dr["os_smm_num"].ToString().Trim();
                        if (existentes.Where(x => x == smm).Count() == 0)
                        {
                            smm_nums = smm_nums + smm + ",";
                        }
                    }
                }

                //remover head antigo para exames adicionais
                var sql = "DELETE FROM arq_intconc_clickvita WHERE os_serie = " + item.OsSerie + " AND os_num=" + item.OsNum + " and tipo in ('HEAD','BASE64')";
                // Old HEAD and BASE64 rows are dropped, so a resend leaves one header covering
                // both old and new exams.
                banco.Execute(sql);
                var dt = System.DateTime.Now;
                var dtStr = dt.ToString("yyyy-MM-dd HH:mm:ss");

                // The header JSON is stored as base64 of its UTF-8 bytes, the form
                // EnviarLaudosConcatenados decodes.
                var InsertHead = "INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, dt_integracao, status, tipo, arquivo) values ('"
                    + Guid.NewGuid().ToString() + "'," + item.OsSerie + "," + item.OsNum
                    + ",'" + smm_nums + "','" + dtStr + "','PENDENTE', 'HEAD','" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reqWS))) + "')";
                banco.Execute(InsertHead);

                foreach (var smmInsert in str_smm_nums.Split(',').Where(x => x.Trim().Length > 0))
                {
                    // Earlier EXAM rows for each exam being rebuilt are deleted, so every exam
                    // keeps only the payload inserted below.
                    var sqlSelectIntecacao = "select count(os_smm_nums) total FROM arq_intconc_clickvita WHERE os_serie = " + item.OsSerie + " AND os_num = " + item.OsNum + " and os_smm_nums='" + smmInsert + "'";
                    var resultIntegracao = execConsulta(sqlSelectIntecacao);
                    if (resultIntegracao != null && int.Parse(resultIntegracao["total"].ToString()) > 0)
                    {
                        sql = "DELETE FROM arq_intconc_clickvita WHERE os_serie = " + item.OsSerie + " AND os_num=" + item.OsNum + " and os_smm_nums='" + smmInsert + "' and tipo in ('EXAM')";
                        banco.Execute(sql);
                    }
                }

                foreach (var exame_montado in exam_montados)
                {
                    var InsertExam = "INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, dt_integracao, status, tipo, arquivo) values ('"
                        + Guid.NewGuid().ToString() + "'," + item.OsSerie + "," + item.OsNum
                        + ",'" + exame_montado.OsSmmNUm + "','" + dtStr + "','PENDENTE', 'EXAM','" + Convert.ToBase64String(Encoding.UTF8.GetBytes(exame_montado.json)) + "')";
                    banco.Execute(InsertExam);
                }
            }
            else
            {
                banco.Execute("UPDATE arquivos_integracao_clickvita SET status ='SEM_DADOS' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum);
                WriteLineLog("Sem dados para integrar OS: " + item.OsNum + " e serie:" + item.OsSerie);
                return;
            }

            // Every concatenation row of the OS is set to PROCESSADO, including the HEAD and EXAM
            // rows just inserted as PENDENTE.
            banco.Execute("UPDATE arq_intconc_clickvita SET STATUS ='PROCESSADO' WHERE os_serie =" + item.OsSerie + " and os_num=" + item.OsNum);
            WriteLineLog("Adicionado na fila para gerar o laudo concatenado: OS: " + item.OsNum + " e serie:" + item.OsSerie);

        }
    }
}
