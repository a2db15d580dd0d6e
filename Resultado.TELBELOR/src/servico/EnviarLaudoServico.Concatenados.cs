/*
 * Sends the prepared report of a grouped OS to the remote receiver and drives the external program
 * that joins the report files. MontaLaudosSemPDF leaves the exam rows at CONCATENANDOLAUDOS.
 * EnviarLaudosConcatenados then decodes the stored header and exam JSON, posts the header and then
 * each exam, and moves those rows through COMUNICANDO(1) and COMUNICANDO(2) to a FINALIZADO
 * status, or to an ERRO_ENVIO status on the first rejected post. GeraLaudoConcatenadoEIndividual
 * and its Atualizar twin start the concatenation executable under a cap on running copies and
 * record its process id. They then poll validaConcatenacao each second until a CONCLUIDO row
 * appears, or until the run times out and the OS is requeued. All these steps share state only
 * through database rows keyed by OS series and number.
 */
using Newtonsoft.Json;
using PxLibrary.Dados;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.IO;
using System.Data;
using Newtonsoft.Json.Linq;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Modelos;
using System.Data.Common;
using Resultado.TELBELOR.Entidade.Exam;
using Resultado.TELBELOR.Entidade.Receiver;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {

        /// <summary>
        /// Posts one OS's header and exam payloads in order and records each stage on the per-exam
        /// rows. Every status UPDATE also filters on the stage a row should currently be in, so
        /// only rows this run moved forward advance. contadorParalelos is the caller's count of
        /// in-flight sends and is decremented in the finally block on success, early return or
        /// exception.
        /// </summary>
        public void EnviarLaudosConcatenados(OsAgrupada item, List<FilaEnvioClickvita> minhaLista, string urlReq, string urlExame, string logarDadosClickVita, ref int contadorParalelos, bool anexaPDF = true)
        {
            // Set only in the catch block; it picks which closing log line the finally block
            // writes.
            var falhaProcesso = false;
            Constantes.WriteLineLog("Inicio do processo EnviarLaudosConcatenados");
            var msgErro = string.Empty;
            // Declared outside the try so the finally block can list the exam numbers; it stays
            // empty when the failure happens before they are known.
            String listaDeItens = "";

            Console.WriteLine("[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados: inicio -> osnum: " + item.OsNum + " - serie: " + item.OsSerie);
            UtilSmart.RegistrarLogWindows("[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados: inicio -> osnum: " + item.OsNum + " - serie: " + item.OsSerie);

            // The elapsed time is reported in finally rounded to whole seconds, e.g. 2.6 s is
            // logged as 3.
            var sw = Stopwatch.StartNew();

            try
            {

                var streamBase64 = "";
                var smart = _iconexaoDB.getInstacia();
                var filaEnvioClickvitabase64LaudoInListJson = new List<string>();
                // Keeps only queue rows of this OS series and number; this same list supplies the
                // HEAD, EXAM and BASE64 rows read below.
                var listaLaudoPorOsSerieOsNum = minhaLista.Where(x => x.OsNum == item.OsNum && x.OsSerie == item.OsSerie).ToList();
                // Runs on the filtered rows before their tipo and arquivo values are used below.
                BuscarBase64LaudosConcatenarIntegrar(listaLaudoPorOsSerieOsNum);

                // Comma-separated exam numbers used only in log lines, e.g. exams 3 and 5 give "3,
                // 5".
                listaDeItens = string.Join(", ", listaLaudoPorOsSerieOsNum.Select(p => p.OsSmmNUm));

                Console.WriteLine("[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados inicio -> osnum: " + listaLaudoPorOsSerieOsNum.FirstOrDefault().OsNum
                    + " - serie: " + listaLaudoPorOsSerieOsNum.FirstOrDefault().OsSerie + " - itens: " + listaDeItens);
                UtilSmart.RegistrarLogWindows("[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados inicio -> osnum: " + listaLaudoPorOsSerieOsNum.FirstOrDefault().OsNum
                    + " - serie: " + listaLaudoPorOsSerieOsNum.FirstOrDefault().OsSerie + " - itens: " + listaDeItens);

                // Only the first HEAD row is used, while every EXAM row becomes its own exam post.
                var filaEnvioClickvitaHeader = listaLaudoPorOsSerieOsNum.Where(x => x.tipo == "HEAD").FirstOrDefault();
                var filaEnvioClickvitaLaudosEmtermosDeExams = listaLaudoPorOsSerieOsNum.Where(x => x.tipo == "EXAM");

                if (anexaPDF)
                {
                    // With anexaPDF the content of the first BASE64 row is kept for the header;
                    // without it streamBase64 stays empty and the stored report data is left as it
                    // is.
                    streamBase64 = listaLaudoPorOsSerieOsNum.Where(x => x.tipo == "BASE64").FirstOrDefault().arquivo;
                }

                // The HEAD row holds the header JSON base64-encoded; DecodeBase64 turns it back
                // into the text deserialized below.
                var headerJson = DecodeBase64(filaEnvioClickvitaHeader.arquivo);
                var filaEnvioClickvita64LaudosEmtermosDeExamsPorListajson = filaEnvioClickvitaLaudosEmtermosDeExams.Select(x => x.arquivo).ToList();

                // Each EXAM payload is decoded up front, in row order, so the exam posts later
                // send plain JSON strings unchanged.
                foreach (var laudoBase64 in filaEnvioClickvita64LaudosEmtermosDeExamsPorListajson)
                {
                    filaEnvioClickvitabase64LaudoInListJson.Add(DecodeBase64(laudoBase64));
                }

                var requesteHeader = JsonConvert.DeserializeObject<ReceiverRequest>(headerJson);

                if (anexaPDF)
                {
                    // Only reports with status L or R carry the real document; any other status
                    // gets the blank placeholder from Constantes instead.
                    requesteHeader.information.report.data = (requesteHeader.information.report.status.Equals("L") || requesteHeader.information.report.status.Equals("R")) ? streamBase64 : Constantes.getPdfBase64EmBranco();
                }

                // Every requester entry receives the same data as the main report, so all
                // recipients get one identical document.
                foreach (var itemList in requesteHeader.information.reportsRequesters)
                {
                    itemList.data = requesteHeader.information.report.data;
                }

                // The header announces how many exam posts follow; three EXAM rows give 3.
                requesteHeader.header.numberExams = filaEnvioClickvitaLaudosEmtermosDeExams.Count();

                //marca os itens que estao sendo enviados
                foreach (var itensEnvio in filaEnvioClickvitaLaudosEmtermosDeExams)
                {
                    // Only rows still at CONCATENANDOLAUDOS move to COMUNICANDO(1), one UPDATE per
                    // exam number, and this happens before the header post so rows in transit are
                    // already marked.
                    smart.Execute("UPDATE arquivos_integracao_clickvita SET status = 'COMUNICANDO(1)' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='CONCATENANDOLAUDOS' and os_smm_num=" + itensEnvio.OsSmmNUm);
                }

                // requisicao returns an array whose first element is "ok" on success; on failure
                // the second element is parsed as an error body with an errors list.
                var respostaCabecalho = requisicao(urlReq, "POST", "application/json", "*/*", JsonConvert.SerializeObject(requesteHeader), "", "");

                // Payloads are logged only when the flag is exactly "S"; logging failures are
                // swallowed so they cannot abort the send.
                if (logarDadosClickVita.Equals("S"))
                {
                    try
                    {
                        Constantes.WriteLineLog("Header envio, os_serie = " + item.OsSerie + " os_num = " + item.OsNum + " JSON: " + JsonConvert.SerializeObject(requesteHeader));
                        UtilSmart.RegistrarLogWindows("Header envio, os_serie = " + item.OsSerie + " os_num = " + item.OsNum + " JSON: " + JsonConvert.SerializeObject(requesteHeader));
                    }
                    catch (Exception) { }
                }

                // A rejected header ends the run before any exam is posted.
                if (!respostaCabecalho[0].Trim().Equals("ok"))
                {
                    var erroRequest = JsonConvert.DeserializeObject<ErroRequest>(respostaCabecalho[1]);
                    // The error strings are joined with commas. A result longer than 500
                    // characters is cut to its first 499, and single quotes are doubled so the
                    // text can sit inside the SQL string literal of the status.
                    msgErro = String.Join(',', erroRequest.errors);

                    if (msgErro.Length > 500)
                    {
                        msgErro = msgErro.Substring(0, 499);
                    }

                    msgErro = msgErro.Replace("'", "''");

                    foreach (var itemExame in filaEnvioClickvitaLaudosEmtermosDeExams)
                    {
                        // Only rows at COMUNICANDO(1) get the ERRO_ENVIOH prefix plus the message.
                        smart.Execute("UPDATE arquivos_integracao_clickvita SET status = 'ERRO_ENVIOH:" + msgErro + "' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='COMUNICANDO(1)' and os_smm_num = " + itemExame.OsSmmNUm);
                    }

                    // The concatenation rows are closed as PROCESSADO; the return below still runs
                    // the finally block, so the parallel counter is released.
                    smart.Execute("UPDATE arq_intconc_clickvita SET status = 'PROCESSADO' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum);

                    return;
                }


                //atualizar status clickvita do registro de header
                foreach (var itensEnvio in filaEnvioClickvitaLaudosEmtermosDeExams)
                {
                    // The header was accepted, so rows move from COMUNICANDO(1) to COMUNICANDO(2)
                    // before any exam is posted; an exam failure can then be told apart from a
                    // header failure by its status.
                    smart.Execute("UPDATE arquivos_integracao_clickvita SET status = 'COMUNICANDO(2)' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='COMUNICANDO(1)' and os_smm_num = " + itensEnvio.OsSmmNUm);
                }

                // Exams are posted one at a time in row order. The first rejected exam stops the
                // loop, so exams before it were already sent, yet every row of this OS at
                // COMUNICANDO(2) receives the ERRO_ENVIOI message.
                foreach (var itens in filaEnvioClickvitabase64LaudoInListJson)
                {
                    var respostaExame = requisicao(urlExame, "POST", "application/json", "*/*", itens, "", "");

                    if (logarDadosClickVita.Equals("S"))
                    {
                        try
                        {
                            Constantes.WriteLineLog("Exam envio, os_serie = " + item.OsSerie + " os_num = " + item.OsNum + " JSON: " + itens);
                            UtilSmart.RegistrarLogWindows("Exam envio, os_serie = " + item.OsSerie + " os_num = " + item.OsNum + " JSON: " + itens);
                        }
                        catch (Exception) { }
                    }

                    if (!respostaExame[0].Trim().Equals("ok"))
                    {
                        var erroRequest = JsonConvert.DeserializeObject<ErroRequest>(respostaExame[1]);
                        msgErro = String.Join(',', erroRequest.errors);

                        if (msgErro.Length > 500)
                        {
                            msgErro = msgErro.Substring(0, 499);
                        }

                        msgErro = msgErro.Replace("'", "''");

                        foreach (var itemExame in filaEnvioClickvitaLaudosEmtermosDeExams)
                        {
                            smart.Execute("UPDATE arquivos_integracao_clickvita SET status ='ERRO_ENVIOI:" + msgErro + "' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='COMUNICANDO(2)' and os_smm_num = " + itemExame.OsSmmNUm);
                        }

                        smart.Execute("UPDATE arq_intconc_clickvita SET status = 'PROCESSADO' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum);

                        return;
                    }
                }

                UtilSmart.RegistrarLogWindows($"Anexa PDF OS {item.OsSerie}.{item.OsNum}: {anexaPDF}");

                // The final status depends on anexaPDF: FINALIZADO when the document was attached
                // and FINALIZADO(2) when not. InsereControleStatusClickvita counts the
                // FINALIZADO(2) rows.
                if (anexaPDF)
                {

                    foreach (var itemExame in filaEnvioClickvitaLaudosEmtermosDeExams)
                    {
                        var updateUp = "UPDATE arquivos_integracao_clickvita SET status ='FINALIZADO' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='COMUNICANDO(2)' and os_smm_num = " + itemExame.OsSmmNUm;

                        // When the cleanup flag is "S", the stored payload is blanked in the same
                        // UPDATE that finishes the row.
                        if (LimparRegistroarquivos_integracao_clickvita == "S")
                        {
                            updateUp = "UPDATE arquivos_integracao_clickvita SET status ='FINALIZADO', arquivo = '' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='COMUNICANDO(2)' and os_smm_num = " + itemExame.OsSmmNUm;
                        }
                        smart.Execute(updateUp);
                    }
                }
                else
                {
                    foreach (var itemExame in filaEnvioClickvitaLaudosEmtermosDeExams)
                    {
                        var updateUp = "UPDATE arquivos_integracao_clickvita SET status ='FINALIZADO(2)' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='COMUNICANDO(2)' and os_smm_num = " + itemExame.OsSmmNUm;

                        if (LimparRegistroarquivos_integracao_clickvita == "S")
                        {
                            updateUp = "UPDATE arquivos_integracao_clickvita SET status ='FINALIZADO(2)', arquivo = '' WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status ='COMUNICANDO(2)' and os_smm_num = " + itemExame.OsSmmNUm;
                        }
                        // Only rows still at COMUNICANDO(2) are finished, one exam number at a
                        // time.
                        smart.Execute(updateUp);
                    }
                }

                // Only concatenation rows at ENVIANDO are deleted; rows of this OS in any other
                // status remain.
                smart.Execute("DELETE FROM arq_intconc_clickvita WHERE os_serie = " + item.OsSerie + " and os_num=" + item.OsNum + " and status = 'ENVIANDO'");
            }

            catch (Exception ex)
            {
                // Any exception lands here. The inputs are serialized to indented JSON, skipping
                // nulls and default values, and logged with the stack trace; if that serialization
                // fails, only its message is logged.
                falhaProcesso = true;
                var msgOsAg = string.Empty;
                var msgFilaEnvio = string.Empty;
                msgErro = string.Empty;
                try
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                        TypeNameHandling = TypeNameHandling.None
                    };

                    msgOsAg = JsonConvert.SerializeObject(item, Formatting.Indented, settings);
                    msgFilaEnvio = JsonConvert.SerializeObject(minhaLista, Formatting.Indented, settings);
                    msgErro = "Dados de entrada convertidos: item->" + msgOsAg + " ______ dados Lista->" + msgFilaEnvio;

                }
                catch (Exception ex2)
                {
                    msgErro = "Dados de entrada nao foram convertidos:" + ex2.Message;
                }

                Constantes.LogArquivoLocal("Erro EnviarLaudoServico.LaudoService._ienviaLaudo.EnviarLaudosConcatenados:", ex.Message, ex.StackTrace.ToString() + " - " + msgErro);

                UtilSmart.RegistrarLogErroWindows("Erro EnviarLaudoServico.LaudoService._ienviaLaudo.EnviarLaudosConcatenados: " + ex.Message + ", " + ex.StackTrace.ToString() + "  -  " + msgErro);
            }

            finally
            {
                // Runs after success, after both early returns and after the catch, so the
                // caller's counter is always released; Interlocked keeps the decrement atomic when
                // several sends run at once.
                System.Threading.Interlocked.Decrement(ref contadorParalelos);
                sw.Stop();

                // The two branches differ only in the ##ERRO## marker and the current time in the
                // message.
                if (falhaProcesso)
                {
                    Console.WriteLine($"[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados ##ERRO## - {DateTimeOffset.Now} - final -> {(int)Math.Round(sw.Elapsed.TotalSeconds)}"
                    + " | osnum: " + item.OsNum + " - serie: " + item.OsSerie + " - itens: " + listaDeItens);

                    UtilSmart.RegistrarLogErroWindows($"[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados ##ERRO## - {DateTimeOffset.Now} - final -> {(int)Math.Round(sw.Elapsed.TotalSeconds)}"
                    + " | osnum: " + item.OsNum + " - serie: " + item.OsSerie + " - itens: " + listaDeItens);

                }
                else
                {
                    Console.WriteLine($"[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados final -> {(int)Math.Round(sw.Elapsed.TotalSeconds)}"
                    + " | osnum: " + item.OsNum + " - serie: " + item.OsSerie + " - itens: " + listaDeItens);

                    UtilSmart.RegistrarLogErroWindows($"[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs_EnviarLaudosConcatenados final -> {(int)Math.Round(sw.Elapsed.TotalSeconds)}"
                    + " | osnum: " + item.OsNum + " - serie: " + item.OsSerie + " - itens: " + listaDeItens);
                }

            }
        }


        /// <summary>
        /// Writes one row per matching exam into the status control table, but only when the OS has
        /// at least one FINALIZADO(2) row, the final status EnviarLaudosConcatenados sets when no
        /// document is attached. Sequence values start at the table's current maximum plus one.
        /// </summary>
        public void InsereControleStatusClickvita(OsAgrupada item, List<FilaEnvioClickvita> minhaLista)
        {
            Constantes.WriteLineLog("Insere na tabela de controle de status clickvita.");

            int sequencial = 0;

            var smart = _iconexaoDB.getInstacia();
            // A missing or non-numeric maximum leaves sequencial at 0 through TryParse, and the
            // branch below turns that into 1; a maximum of 7 gives 8.
            int.TryParse((execConsulta("select max(rcl_c_seq) sequencial from rcl_status_clickvita"))["sequencial"].ToString(), out sequencial);

            if (sequencial == 0)
            {
                sequencial = 1;
            }
            else
            {
                sequencial++;
            }

            var dadosComplementares = BuscarDadosComplementaresRCL(item.OsSerie, item.OsNum);
            // Counts the exam rows of this OS already at FINALIZADO(2); this one count gates every
            // insert below.
            var dataRow = execConsulta("select count(1) totalIntFinalizadas from arquivos_integracao_clickvita where os_serie = " + item.OsSerie + " and os_num = " + item.OsNum + " and status = 'FINALIZADO(2)'", smart);

            if (ValidaDataRow(dataRow, "totalIntFinalizadas"))
            {

                // Deferred query, so each Count() below enumerates minhaLista again.
                var agrupadosPorOsSerieOsNum = minhaLista.Where(x => x.OsNum == item.OsNum && x.OsSerie == item.OsSerie);

                foreach (var obj in agrupadosPorOsSerieOsNum)
                {
                    var totalIntFinalizadas = 0;
                    int.TryParse(dataRow["totalIntFinalizadas"].ToString(), out totalIntFinalizadas);

                    if (totalIntFinalizadas > 0)
                    {

                        foreach (var dadoRcl in dadosComplementares)
                        {
                            // Only exam numbers present both in the queue and in the rcl rows
                            // produce an insert, and the rcl status is written into both status
                            // columns.
                            if (obj.OsSmmNUm == dadoRcl.OsSmmNUm)
                            {
                                Constantes.WriteLineLog("Insere controle. Serie: " + obj.OsSerie + " OS: " + obj.OsNum + " SmmNum: " + obj.OsSmmNUm);

                                String insert = "INSERT INTO rcl_status_clickvita(rcl_c_seq, rcl_c_osm_serie, rcl_c_osm_num, rcl_c_smm_num, " +
                                                "rcl_c_rcl_cod, rcl_c_pac_reg, rcl_c_rcl_stat, rcl_c_stat_envio, rcl_c_dthr_envio)" +
                                                "VALUES(" + sequencial.ToString() + ", "
                                        + obj.OsSerie + ", "
                                        + obj.OsNum + ", "
                                        + obj.OsSmmNUm + ", "
                                        + "'" + dadoRcl.RclCod + "', "
                                        + dadoRcl.pac_cod + ", "
                                        + "'" + dadoRcl.status + "', "
                                        + "'" + dadoRcl.status + "', "
                                        + "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";

                                smart.Execute(insert);
                            }
                        }
                    }
                    // The sequence advances after each queue row only when the group has more than
                    // one row: with a maximum of 7 and three rows the inserts use 8, 9 and 10,
                    // while a single row uses only 8.
                    if (agrupadosPorOsSerieOsNum.Count() > 1)
                    {
                        sequencial++;
                    }
                }
            }

        }


        /// <summary>
        /// Reads every rcl row of the OS and copies its code, patient, exam number and status into
        /// new FilaEnvioClickvita objects; an OS with no rows yields an empty list.
        /// </summary>
        public List<FilaEnvioClickvita> BuscarDadosComplementaresRCL(string OsSerie, string OsNum)
        {
            Constantes.WriteLineLog("Busca dados complementares rcl. osm_serie = " + OsSerie + " osm = " + OsNum);

            List<FilaEnvioClickvita> lista = new List<FilaEnvioClickvita>();

            var smart = _iconexaoDB.getInstacia();

            string query = "select rcl_cod, rcl_pac, rcl_smm, rcl_stat from rcl where rcl_osm_serie = " + OsSerie + " and rcl_osm = " + OsNum;

            var dataSet = smart.getDataSet(query);


            foreach (DataRow dataRow in dataSet.Tables[0].Rows)
            {
                FilaEnvioClickvita fila = new FilaEnvioClickvita();
                fila.RclCod = dataRow["rcl_cod"].ToString();
                fila.pac_cod = dataRow["rcl_pac"].ToString();
                fila.OsSmmNUm = dataRow["rcl_smm"].ToString();
                fila.status = dataRow["rcl_stat"].ToString();
                lista.Add(fila);

            }

            return lista;
        }


        /// <summary>
        /// Starts the concatenation executable for one OS and blocks until the concatenation table
        /// shows a CONCLUIDO row. It then returns the largest arquivo among those rows, or an empty
        /// string when none is read. The PROCESSANDO control row is created first when the OS has
        /// none, so the processo_id update below has a row to change.
        /// </summary>
        public String GeraLaudoConcatenadoEIndividual(string OsSerie, string OsNum, string itensJuntar, int tempoParaProcessarMinutos, int totalProcessosParalelos)
        {


            string dir = Directory.GetCurrentDirectory();
            var smart = _iconexaoDB.getInstacia();


            Constantes.WriteLineLog("Inicio do processo de concatenacao de laudos.");

            // An empty or blank count is treated as 0, so a control row is inserted only when none
            // exists yet for this series and number.
            var validaSeJaFoiInserido = smart.getDataSet("select count(*) total from arq_intconc_clickvita where os_serie = " + OsSerie + " and os_num = " + OsNum);
            var total = "0";

            foreach (DataRow dataRow in validaSeJaFoiInserido.Tables[0].Rows)
            {
                total = dataRow["total"].ToString().Trim();

                if (total == null || total.Trim().Length == 0)
                {
                    total = "0";
                }
            }

            if (int.Parse(total) == 0)
            {
                smart.Execute("INSERT INTO arq_intconc_clickvita(id, os_serie, os_num, os_smm_nums, dt_integracao, status)" +
                                     " VALUES ('" + Guid.NewGuid().ToString() + "', " +
                                     OsSerie + ", " +
                                     OsNum + ", '" +
                                     itensJuntar + "', '" +
                                     DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', " +
                                     "'PROCESSANDO')");
            }

            Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar);
            ProcessStartInfo start = new ProcessStartInfo();
            // The executable receives series, number and the exam list joined by semicolons; e.g.
            // series 1, number 2345 and items 3,4 give 1;2345;3,4.
            start.Arguments = OsSerie + ";" + OsNum + ";" + itensJuntar;
            start.FileName = dir + @"\\lib\\geralaudoConcatenar.exe";
            start.UseShellExecute = false;
            start.RedirectStandardOutput = false;

            // Concurrent copies are capped by process name. At or above totalProcessosParalelos
            // the OS is requeued and an exception is thrown, so nothing is started and the caller
            // gets no file path.
            if (Process.GetProcessesByName("geralaudoConcatenar").Count() >= totalProcessosParalelos)
            {
                ColocarNaFilaNovamente(OsSerie, OsNum);
                Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_ColocadoNaFila: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar);
                throw new Exception("GeraLaudoConcatenadoEIndividual_ColocadoNaFila: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar);
            }

            // The process id is saved on the control row so the timeout check can find and kill
            // this exact run.
            var processId = Process.Start(start).Id;
            Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar + " processId: " + processId.ToString() + " concluido");

            smart.Execute("UPDATE arq_intconc_clickvita SET processo_id ='" + processId.ToString() + "' where os_serie = " + OsSerie + " and os_num = " + OsNum);

            //aguarda ate o arquivo de concatenacao seja gerado
            while (validaConcatenacao(OsSerie, OsNum, tempoParaProcessarMinutos, processId) == false)
            {
                // Polls once a second. The wait ends when validaConcatenacao returns true, or by
                // exception when the run times out or the process is no longer running, because
                // GetProcessById throws for an id with no live process.
                System.Threading.Thread.Sleep(1000);
            }


            Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar + " processId: " + processId.ToString() + " validou");



            // max keeps a single value even when several CONCLUIDO rows exist.
            string query = "SELECT max(arquivo) arquivo from arq_intconc_clickvita WHERE status like 'CONCLUIDO' AND os_serie = " + OsSerie + " and os_num = " + OsNum;

            var laudoIndividual = smart.getDataSet(query);
            var laudoCaminhoIndividual = "";

            if (laudoIndividual.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dataRow in laudoIndividual.Tables[0].Rows)
                {
                    laudoCaminhoIndividual = dataRow["arquivo"].ToString().Trim();
                }
            }

            return laudoCaminhoIndividual;
        }

        /// <summary>
        /// Same start, wait and lookup as GeraLaudoConcatenadoEIndividual, but it creates no
        /// control row, so the processo_id update and the CONCLUIDO check act only on a row that
        /// already exists for this OS.
        /// </summary>
        public String GeraLaudoConcatenadoEIndividualAtualizar(string OsSerie, string OsNum, string itensJuntar, int tempoParaProcessarMinutos, int totalProcessosParalelos)
        {

            string dir = Directory.GetCurrentDirectory();
            var smart = _iconexaoDB.getInstacia();

           Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar);
            ProcessStartInfo start = new ProcessStartInfo();
            start.Arguments = OsSerie + ";" + OsNum + ";" + itensJuntar;
            start.FileName = dir + @"\\lib\\geralaudoConcatenar.exe";
            start.UseShellExecute = false;
            start.RedirectStandardOutput = false;

            if (Process.GetProcessesByName("geralaudoConcatenar").Count() >= totalProcessosParalelos)
            {
                ColocarNaFilaNovamente(OsSerie, OsNum);
                Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_ColocadoNaFila: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar);
                throw new Exception("GeraLaudoConcatenadoEIndividual_ColocadoNaFila: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar);
            }

            var processId = Process.Start(start).Id;
            Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar + " processId: " + processId.ToString() + " concluido");

            smart.Execute("UPDATE arq_intconc_clickvita SET processo_id ='" + processId.ToString() + "' where os_serie = " + OsSerie + " and os_num = " + OsNum);

            //aguarda ate o arquivo de concatenacao seja gerado
            while (validaConcatenacao(OsSerie, OsNum, tempoParaProcessarMinutos, processId) == false)
            {
                System.Threading.Thread.Sleep(1000);
            }

            Constantes.WriteLineLog("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:" + itensJuntar + " processId: " + processId.ToString() + " validou");

            string query = "SELECT max(arquivo) arquivo from arq_intconc_clickvita WHERE status like 'CONCLUIDO' AND os_serie = " + OsSerie + " and os_num = " + OsNum;

            var laudoIndividual = smart.getDataSet(query);
            var laudoCaminhoIndividual = "";

            if (laudoIndividual.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dataRow in laudoIndividual.Tables[0].Rows)
                {
                    laudoCaminhoIndividual = dataRow["arquivo"].ToString().Trim();
                }
            }


            return laudoCaminhoIndividual;
        }

        /// <summary>
        /// Undoes a run that could not start: removes every concatenation row of the OS and sets
        /// all its exam rows back to PENDENTE_ENVIO, whatever their current status.
        /// </summary>
        private void ColocarNaFilaNovamente(string osSerie, string osNum)
        {
            var smart = _iconexaoDB.getInstacia();

            smart.Execute("DELETE FROM arq_intconc_clickvita WHERE os_serie=" + osSerie + " AND os_num=" + osNum);
            smart.Execute("UPDATE arquivos_integracao_clickvita SET status ='PENDENTE_ENVIO' WHERE os_serie =" + osSerie + " and os_num=" + osNum);
        }

        /// <summary>
        /// Returns true as soon as any CONCLUIDO row exists for the OS. Otherwise it compares the
        /// process's start time with the limit and returns false to keep waiting; past the limit it
        /// requeues the OS, kills the process and throws.
        /// </summary>
        public bool validaConcatenacao(String OsSerie, String OsNum, int tempoParaProcessarMinutos, int numberProcess)
        {
            int totalConcluido = 0;
            var total = "0";

            var smart = _iconexaoDB.getInstacia();

            String query1 = "SELECT count(*) total from arq_intconc_clickvita WHERE status like 'CONCLUIDO' AND os_serie = " + OsSerie + " and os_num = " + OsNum;

            var count = smart.getDataSet(query1);

            if (count.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dataRow in count.Tables[0].Rows)
                {
                    total = dataRow["total"].ToString().Trim();

                    // A blank count is read as 0, which leads to the process check instead of
                    // success.
                    if (total == null || total.Trim().Length == 0)
                    {
                        total = "0";
                    }
                }

                totalConcluido = int.Parse(total);
            }

            if (totalConcluido > 0)
            {
                return true;
            }

            //verifica o tempo de execucao do processo, se tiver passado do limite remove o registro em execucao e mata o processo
            try
            {
                // GetProcessById throws when no process has that id, and the catch turns this into
                // the same kind of message as a timeout.
                var proc = Process.GetProcessById(numberProcess);

                if (proc != null)
                {
                    // A null start time means the age cannot be judged, so the method only reports
                    // not done.
                    var dataInicio = Constantes.DataInicioProcesso(proc.Id);
                    if (dataInicio != null)
                    {
                        // The limit is given in minutes: 5 gives 300 seconds, so a run started 301
                        // seconds ago is treated as stuck.
                        if (DateTime.Now.Subtract((DateTime)dataInicio).TotalSeconds > (tempoParaProcessarMinutos * 60))
                        {
                            smart.Execute("DELETE FROM arq_intconc_clickvita WHERE os_serie = " + OsSerie + " and os_num = " + OsNum);
                            smart.Execute("update arquivos_integracao_clickvita set status = 'PENDENTE_ENVIO' WHERE os_serie = " + OsSerie + " and os_num = " + OsNum);

                            // taskkill /F forces the process to end; the exception thrown right
                            // after is rewrapped by the catch below, whose message appends the
                            // inner text.
                            Process.Start("taskkill", "/F /PID " + numberProcess.ToString());
                            throw new Exception("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:. Problemas ao matar o processo: " + numberProcess.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("GeraLaudoConcatenadoEIndividual_geralaudoConcatenar: os: " + OsNum + " serie: " + OsSerie + " itens:. Problemas ao matar o processo: " + numberProcess.ToString() + " Erro: " + ex.Message);
            }

            return false;

        }

        /// <summary>
        /// Stores the job id on every concatenation row of the OS; null becomes empty and single
        /// quotes are doubled for the SQL literal.
        /// </summary>
        public void AtualizaJobIdConcatenado(string OsSerie, string OsNum, string jobId)
        {
            var smart = _iconexaoDB.getInstacia();

            Constantes.WriteLineLog("Atualizando o JOBID");
            smart.Execute("UPDATE arq_intconc_clickvita SET job_id ='" + (jobId ?? string.Empty).Replace("'", "''") + "' WHERE os_serie = " + OsSerie + " and os_num=" + OsNum);

        }

    }

}
