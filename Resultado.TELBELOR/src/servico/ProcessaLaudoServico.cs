/*
 * Runs a report-generation queue kept in database tables. BuscarRCLS claims pending rows of
 * fila_rcl_clickvita, and the GeraLaudo methods hand each item to an external executable. They do
 * this by inserting a log record through LogGlService and passing its id as the only argument.
 * Per-OS concatenated reports in arq_intconc_clickvita are built by a second executable, filled
 * with a blank PDF, or assembled in-process by merging stored Base64 PDFs. Rows move through the
 * status strings PENDENTE, PRE_EM_PROCESSAMENTO and EM_PROCESSAMENTO, and PROCESSO_ID links a row
 * to the OS process running it. The timeout and cleanup methods use that link to return rows to
 * PENDENTE.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PxLibrary.Dados;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;
namespace Resultado.TELBELOR.servico
{
    /// <summary>
    /// Each method obtains its database object through _iconexaoDB.getInstacia. The only
    /// per-instance state is the row cap, the date windows and the concatenation switch.
    /// </summary>
    public class ProcessaLaudoServico : IProcessaLaudo
    {
        public int DataAtualDiasBuscar;
        /// <summary>
        /// Row cap spliced into the TOP clause of BuscarRCLS; with the default 0 the query returns
        /// no rows, so it must be set before reading.
        /// </summary>
        public int QuantidadeRegistros;
        /// <summary>
        /// Only the first entry is read, as the RCL_DTHR_LIB window in BuscarRCLS; an empty list
        /// drops both the RCL join and the date filter.
        /// </summary>
        public List<DatasExecucao> datasExecucao = new List<DatasExecucao>();
        readonly IConexaoDB _iconexaoDB;
        /// <summary>
        /// Selects the branch in GeraLaudoIndividualConcatenado: true runs the concatenating
        /// executable, false marks the OS processed with a blank PDF.
        /// </summary>
        public bool ProcessarGeraLaudoConcatenar = true;

        public ProcessaLaudoServico(IConexaoDB iconexaoDB)
        {
            _iconexaoDB = iconexaoDB;
            datasExecucao = new List<DatasExecucao>();
            DataAtualDiasBuscar = 0;
        }
        /// <summary>
        /// Reads up to QuantidadeRegistros PENDENTE rows and claims them as PRE_EM_PROCESSAMENTO
        /// before returning, so the guarded update in GeraLaudoIndividual only advances rows
        /// claimed here. Every field is the column's ToString, and status_fila keeps the value
        /// read, not the one just written.
        /// </summary>
        public List<FilaRCLClickvita> BuscarRCLS()
        {
            var minhaLista = new List<FilaRCLClickvita>();
            var smart = _iconexaoDB.getInstacia();

            var where = "";
            var queryInicial = $"SELECT TOP {QuantidadeRegistros} ID, " +
                               @"OS_SERIE,
                                            OS_NUM,
                                            OS_SMM_NUM,
                                            fl.RCL_COD,
                                            OS_STR,
                                            PAC,
                                            DTHR_INSERT,
                                            STATUS_RCL,
                                            STATUS_FILA
                                    from fila_rcl_clickvita fl ";

            // With a window the queue is joined to RCL on series, number and item so the release
            // date can be filtered; both bounds give a closed range, a null bound drops its side,
            // and both null leave only the PENDENTE filter.
            if (datasExecucao.Count > 0)
            {
                where += " INNER JOIN RCL ON rcl.RCL_OSM_SERIE = fl.OS_SERIE AND rcl.RCL_OSM = fl.OS_NUM AND rcl.RCL_SMM = fl.OS_SMM_NUM  WHERE fl.STATUS_FILA = 'PENDENTE' ";

                // Count > 0 guarantees an entry, so FirstOrDefault yields the first window rather
                // than a default.
                var beginDate = datasExecucao.FirstOrDefault().Inicial;
                var endDate = datasExecucao.FirstOrDefault().Final;

                if (endDate != null && beginDate != null)
                {
                    where += " AND rcl.RCL_DTHR_LIB >= '" + Texto(beginDate) + "' AND rcl.RCL_DTHR_LIB <= '" + Texto(endDate) + "'";
                }
                else if (endDate != null)
                {
                    where += " AND rcl.RCL_DTHR_LIB <= '" + Texto(endDate) + "'";
                }
                else if (beginDate != null)
                {
                    where += " AND rcl.RCL_DTHR_LIB >= '" + Texto(beginDate) + "'";
                }
            }
            else
            {
                where += " WHERE fl.STATUS_FILA='PENDENTE'";
            }

            // Only Tables[0] of the result is read, here and in the loop below.
            var dsMinhaLista = smart.getDataSet(queryInicial + where);

            if (dsMinhaLista.Tables[0].Rows != null && dsMinhaLista.Tables[0].Rows.Count > 0)
            {
                // Same yyyy-MM-dd HH:mm:ss text shape used for every timestamp this class writes.
                var dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The update marks the ids just read, so the rows it marks are the rows returned.
                // Marked rows leave PENDENTE, and the next read skips them.
                queryInicial = "(" + string.Join(",", dsMinhaLista.Tables[0].Rows.Cast<DataRow>().Select(r => "'" + Texto(r["ID"]) + "'")) + ")";
                queryInicial = "update fila_rcl_clickvita set status_fila = 'PRE_EM_PROCESSAMENTO', dthr_proc='" + dt + "' WHERE ID in " + queryInicial;
                smart.Execute(queryInicial);
            }

            // With no rows the update is skipped and an empty list is returned.
            foreach (DataRow row in dsMinhaLista.Tables[0].Rows)
            {
                minhaLista.Add(new FilaRCLClickvita
                {
                    Id = row["ID"].ToString(),
                    OsSerie = row["OS_SERIE"].ToString(),
                    OsNum = row["OS_NUM"].ToString(),
                    OsSmmNUm = row["OS_SMM_NUM"].ToString(),
                    RclCod = row["RCL_COD"].ToString(),
                    OsStr = row["OS_STR"].ToString(),
                    pac_cod = row["PAC"].ToString(),
                    dtht = row["DTHR_INSERT"].ToString(),
                    status_Rcl = row["STATUS_RCL"].ToString(),
                    status_fila = row["STATUS_FILA"].ToString()
                });
            }
            return minhaLista;
        }
        /// <summary>
        /// BuscarRCLS with the date window as the first entry of datasExecucao.
        /// </summary>
        public List<FilaRCLClickvita> BuscarRCLSDt(string dataCorteIni, string dataCorteFin, string dtViaIni)
        {
            // Replaces the whole list, discarding windows set earlier through setdatasExecucao,
            // and the new window stays in effect for later BuscarRCLS calls on this instance.
            datasExecucao = new List<DatasExecucao> { new DatasExecucao { Inicial = dataCorteIni, Final = dataCorteFin } };
            return BuscarRCLS();
        }
        /// <summary>
        /// Fire-and-forget launcher: each item whose status_Rcl is exactly "L" is marked
        /// EM_PROCESSAMENTO without a status guard, its executable is started, and the loop moves
        /// on without waiting or storing PROCESSO_ID. Other items are ignored.
        /// </summary>
        public void GeraLaudos(List<FilaRCLClickvita> minhaLista)
        {
            var smart = _iconexaoDB.getInstacia();
            // listaFinalizados is a deferred query, so Count() and the foreach each run the filter
            // over minhaLista again.
            var listaFinalizados = minhaLista.Where(x => x.status_Rcl == "L");
            if (listaFinalizados.Count() > 0)
            {
                foreach (var item in listaFinalizados)
                {
                    Constantes.WriteLineLog("Inicio do processo");
                    smart.Execute("UPDATE fila_rcl_clickvita SET STATUS_FILA ='EM_PROCESSAMENTO' WHERE ID = '" + Texto(item.Id) + "'");

                    var processStartInfo = new ProcessStartInfo();

                    // The log record is inserted before the start because its generated id is the
                    // executable's only argument.
                    var idLogGeraLaudo = InserirRegistroLogGl(item);

                    processStartInfo.Arguments = string.Format("{0}", idLogGeraLaudo);
                    processStartInfo.FileName = Constantes.PATHGERALAUDO;
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.RedirectStandardOutput = false;
                    Constantes.WriteLineLog("chamando geralaudo.exe");
                    // using var disposes the Process handle at the end of each iteration; that
                    // releases the handle only and leaves the child running.
                    using var processo = Process.Start(processStartInfo);
                    var NumProcesso = processo.Id;
                    Constantes.WriteLineLog($"Número do processo {NumProcesso} ");
                    Constantes.WriteLineLog("Processo finalizado !!!");
                }
            }
        }
        /// <summary>
        /// Both overloads reduce their item to number, series and item text and share
        /// InserirRegistroLogGlGenerico.
        /// </summary>
        public int InserirRegistroLogGl(FilaRCLClickvita item)
        {
            return InserirRegistroLogGlGenerico(item.OsNum, item.OsSerie, item.OsSmmNUm);
        }
        public int InserirRegistroLogGl(FilaEnvioClickvita item)
        {
            return InserirRegistroLogGlGenerico(item.OsNum, item.OsSerie, item.OsSmmNUm);
        }
        /// <summary>
        /// Builds a ParametrosGeraLaudo stamped with the current time and Sreenvio "N", and returns
        /// the int that LogGlService.InserirRegistro gives back.
        /// </summary>
        public int InserirRegistroLogGlGenerico(string OsNum, string OsSerie, string OsSmmNUm)
        {
            var geraLaudo = new LogGlService(_iconexaoDB);

            var bodyLogGl = new ParametrosGeraLaudo
            {
                Osmnum = OsNum,
                Osmserie = OsSerie,
                Smmnum = OsSmmNUm,
                RclDthr = DateTime.Now,
                Sreenvio = "N"
            };

            return geraLaudo.InserirRegistro(bodyLogGl);
        }
        /// <summary>
        /// Single-process overload; the 1 is only echoed into logs and the qtdprocpara column.
        /// </summary>
        public string GeraLaudoIndividual(FilaRCLClickvita item)
        {
            return GeraLaudoIndividual(item, 1);
        }
        /// <summary>
        /// Synchronous run of one item: starts the executable, blocks until it exits, records the
        /// duration and returns the child's process id as text.
        /// </summary>
        public string GeraLaudoIndividual(FilaRCLClickvita item, int totalProcessosParalelos)
        {
            var processStartInfo = new ProcessStartInfo();

            var idLogGeraLaudo = InserirRegistroLogGl(item);

            processStartInfo.Arguments = string.Format("{0}", idLogGeraLaudo);
            processStartInfo.FileName = Constantes.PATHGERALAUDO;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = false;
            Stopwatch sw = Stopwatch.StartNew();
            using var processo = Process.Start(processStartInfo);
            var numProcesso = processo.Id;
            Constantes.WriteLineLog($"GeraLaudoIndividual: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso}");
            UtilSmart.RegistrarLogWindows($"GeraLaudoIndividual: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso}");
            var smart = _iconexaoDB.getInstacia();
            // Runs after Process.Start because it stores the child's id in PROCESSO_ID, the link
            // used by the timeout and orphan sweeps. The PRE_EM_PROCESSAMENTO guard leaves a row
            // untouched unless BuscarRCLS claimed it and nothing moved it since.
            smart.Execute("UPDATE fila_rcl_clickvita SET STATUS_FILA ='EM_PROCESSAMENTO', PROCESSO_ID ='" + numProcesso + @"' WHERE ID = '" + Texto(item.Id) + @"' and STATUS_FILA ='PRE_EM_PROCESSAMENTO'");
            // Blocks the calling thread for the whole run; running several items at once depends
            // on the caller invoking this concurrently.
            processo.WaitForExit();
            sw.Stop();
            Console.WriteLine($"GeraLaudoIndividual: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso} - Levou {sw.Elapsed.TotalSeconds} segundo(s) para ser executado com {totalProcessosParalelos} processo(s) em paralelo.");
            UtilSmart.RegistrarLogWindows($"GeraLaudoIndividual: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso} - Levou {sw.Elapsed.TotalSeconds} segundo(s) para ser executado com {totalProcessosParalelos} processo(s) em paralelo.");

            // Math.Round rounds halves to even, so 12.6 s stores 13 and 12.5 s stores 12.
            // PROCESSO_ID is cleared so the row no longer points at the finished process.
            smart.Execute(string.Format($"UPDATE fila_rcl_clickvita SET TEMPOEXECUCAO ={Math.Round(sw.Elapsed.TotalSeconds)}, qtdprocpara={totalProcessosParalelos}, PROCESSO_ID =null WHERE ID = '" + Texto(item.Id) + "'"));

            return numProcesso.ToString();
        }
        /// <summary>
        /// Handles one OS in arq_intconc_clickvita, matched by series, number and the exact
        /// os_smm_nums text. It returns the child's process id as text, or an empty string on the
        /// blank-PDF branch.
        /// </summary>
        public string GeraLaudoIndividualConcatenado(FilaEnvioClickvita item, int totalProcessosParalelos)
        {
            UtilSmart.RegistrarLogWindows($"Processar GeraLaudo Concatenar: {ProcessarGeraLaudoConcatenar}");
            if (ProcessarGeraLaudoConcatenar)
            {
                var processStartInfo = new ProcessStartInfo();
                var idLogGeraLaudo = InserirRegistroLogGl(item);
                processStartInfo.Arguments = string.Format("{0}", idLogGeraLaudo);
                processStartInfo.FileName = Constantes.PATHGERALAUDOCONCATENAR;
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardOutput = false;
                Stopwatch sw = Stopwatch.StartNew();
                using var processo = Process.Start(processStartInfo);
                var numProcesso = processo.Id;
                Constantes.WriteLineLog($"GeraLaudoIndividualConcatenado: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso}");
                UtilSmart.RegistrarLogWindows($"GeraLaudoIndividualConcatenado: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso}");
                var smart = _iconexaoDB.getInstacia();
                // As in GeraLaudoIndividual, PROCESSO_ID is written after the start so the timeout
                // sweep for the concatenating executable can find the row; here no prior status is
                // required.
                smart.Execute("UPDATE arq_intconc_clickvita SET STATUS ='EM_PROCESSAMENTO', PROCESSO_ID ='" + numProcesso + @"' WHERE os_serie = " + Numero(item.OsSerie) + @" and os_num=" + Numero(item.OsNum) + @" and os_smm_nums = '" + Texto(item.OsSmmNUm) + @"'");
                processo.WaitForExit();
                sw.Stop();
                Console.WriteLine($"GeraLaudoIndividualConcatenado: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso} - Levou {sw.Elapsed.TotalSeconds} segundo(s) para ser executado com {totalProcessosParalelos} processo(s) em paralelo.");
                UtilSmart.RegistrarLogWindows($"GeraLaudoIndividualConcatenado: {processStartInfo.FileName} {processStartInfo.Arguments} Numero do processo: {numProcesso} - Levou {sw.Elapsed.TotalSeconds} segundo(s) para ser executado com {totalProcessosParalelos} processo(s) em paralelo.");

                smart.Execute(string.Format($"UPDATE arq_intconc_clickvita SET TEMPOEXECUCAO ={Math.Round(sw.Elapsed.TotalSeconds)}, qtdprocpara={totalProcessosParalelos},PROCESSO_ID =null WHERE os_serie = " + Numero(item.OsSerie) + @" and os_num=" + Numero(item.OsNum) + @" and os_smm_nums = '" + Texto(item.OsSmmNUm) + @"'"));

                return numProcesso.ToString();
            }
            else
            {
                // Without the executable the OS goes to EM_PROCESSAMENTO and at once to
                // PROCESSADO, and its BASE64 rows receive the blank PDF from
                // Constantes.getPdfEmBranco.
                var smart = _iconexaoDB.getInstacia();
                var sql = "UPDATE arq_intconc_clickvita SET STATUS ='EM_PROCESSAMENTO' WHERE os_serie = " + Numero(item.OsSerie) + @" and os_num=" + Numero(item.OsNum) + @" and os_smm_nums = '" + Texto(item.OsSmmNUm) + @"'";
                smart.Execute(sql);
                // Formatting now as dd/MM/yyyy HH:mm:ss and parsing it back with the same pattern
                // gives the same instant to the second, which is then written as yyyy-MM-dd
                // HH:mm:ss.
                string dtIntegracao = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                // This update and the next filter only on series and number, so every row of the
                // OS is changed whatever its os_smm_nums.
                sql = "UPDATE arq_intconc_clickvita SET dt_integracao ='" + DateTime.ParseExact(dtIntegracao, "dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture).ToString("yyyy-MM-dd HH:mm:ss") + @"', status = 'PROCESSADO' WHERE os_serie = " + Numero(item.OsSerie) + @" and os_num = " + Numero(item.OsNum);
                smart.Execute(sql);
                sql = "UPDATE arq_intconc_clickvita SET arquivo = '" + Constantes.getPdfEmBranco() + @"' WHERE  os_serie = " + Numero(item.OsSerie) + @" and os_num= " + Numero(item.OsNum) + @" AND tipo = 'BASE64';";
                smart.Execute(sql);
                return "";
            }
        }


        /// <summary>
        /// Decodes each Base64 string and opens it in Import mode, which PdfSharpCore needs to copy
        /// pages into another document. It appends the pages in list order and saves to outputFile.
        /// An entry that fails to decode or open is skipped and adds no pages.
        /// </summary>
        public void MergePDFs(List<string> base64Pdfs, string outputFile)
        {
            using (PdfDocument outputDocument = new PdfDocument())
            {
                foreach (var base64Pdf in base64Pdfs)
                {
                    try
                    {
                        byte[] bytes = Convert.FromBase64String(base64Pdf);

                        using (MemoryStream ms = new MemoryStream(bytes))
                        {
                            var importedPage = PdfReader.Open(ms, PdfDocumentOpenMode.Import);

                            foreach (var page in importedPage.Pages)
                            {
                                outputDocument.AddPage(page);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // The saved file is left on disk; GeraLaudoIndividualConcatenadoJuntar reads it
                // back and deletes it.
                outputDocument.Save(outputFile);
            }
        }
        /// <summary>
        /// Reads the whole file into memory; a missing file throws.
        /// </summary>
        public string ConvertPdfToBase64(string filePath)
        {
            byte[] pdfBytes = File.ReadAllBytes(filePath);
            return Convert.ToBase64String(pdfBytes);
        }

        /// <summary>
        /// In-process alternative to the concatenating executable: merges the stored per-item PDFs
        /// of one OS into one Base64 PDF and writes it to the BASE64 rows. paralelos is a counter
        /// shared with the caller and is decremented once in finally, whether the work succeeds or
        /// throws.
        /// </summary>
        public void GeraLaudoIndividualConcatenadoJuntar(FilaEnvioClickvita item, int totalProcessosParalelos, int tempoParaProcessarMinutos, ref int paralelos)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                Console.WriteLine($"GeraLaudoIndividualConcatenadoJuntar: inicio serie: {item.OsSerie} OS: {item.OsNum.ToString()} itens: {item.OsSmmNUm}");
                UtilSmart.RegistrarLogWindows($"GeraLaudoIndividualConcatenadoJuntar: inicio serie: {item.OsSerie} OS: {item.OsNum.ToString()} itens: {item.OsSmmNUm}");
                var smart = _iconexaoDB.getInstacia();
                var sql = "UPDATE arq_intconc_clickvita SET STATUS ='EM_PROCESSAMENTO' WHERE os_serie = " + Numero(item.OsSerie) + @" and os_num=" + Numero(item.OsNum) + @" and os_smm_nums = '" + Texto(item.OsSmmNUm) + @"'";
                smart.Execute(sql);

                var pdfsEmBase64 = new List<string>();
                // Unique temp name from a new Guid, a millisecond timestamp, OS number, series,
                // the item list without commas and pac_cod; items "1,3" contribute "13".
                string tempFilePath = $"{Guid.NewGuid()}_{DateTime.Now:yyyyMMddHHmmssfff}{item.OsNum}{item.OsSerie}{item.OsSmmNUm.Replace(",", "")}{item.pac_cod}.pdf"; // Nome do arquivo temporário
                // Placed beside the running assembly; if that directory cannot be determined, the
                // bare relative name is used.
                var outputFile = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "", tempFilePath);

                // The HashSet drops repeats while the list keeps first-seen order, and non-numeric
                // parts are skipped: "3,1,3,x" gives [3, 1].
                HashSet<int> itensDistintos = new HashSet<int>();
                List<int> itensDistintosList = new List<int>();

                foreach (var codigoString in item.OsSmmNUm.Split(','))
                {
                    if (int.TryParse(codigoString, out int codigo))
                    {
                        if (itensDistintos.Add(codigo))
                        {
                            itensDistintosList.Add(codigo);
                        }
                    }
                }

                // ORDER BY os_smm_num sets the page order of the merge, so [3, 1] still puts item
                // 1's pages before item 3's.
                var sqlPdfs = "SELECT arquivo FROM arquivos_integracao_clickvita " +
            $" where os_serie = " + Numero(item.OsSerie) + @" and os_num = " + Numero(item.OsNum) + @" and os_smm_num IN (" + string.Join(", ", itensDistintosList) + @")" +
            $" order by os_smm_num";

                var ds = smart.getDataSet(sqlPdfs);

                foreach (DataRow value in ds.Tables[0].Rows)
                {
                    pdfsEmBase64.Add(value["arquivo"].ToString());
                }
                // With nothing found the blank PDF is stored and no temp file is written;
                // File.Delete below does nothing for a file that does not exist.
                if (pdfsEmBase64.Count > 0)
                    MergePDFs(pdfsEmBase64, outputFile);

                string file = pdfsEmBase64.Count > 0 ? ConvertPdfToBase64(outputFile) : Constantes.getPdfEmBranco();

                File.Delete(outputFile);

                string dtIntegracao = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                // Marks every row of the OS PROCESSADO with the timestamp, not only rows matching
                // this item list.
                sql = "UPDATE arq_intconc_clickvita SET dt_integracao ='" + DateTime.ParseExact(dtIntegracao, "dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture).ToString("yyyy-MM-dd HH:mm:ss") + @"', status = 'PROCESSADO' WHERE os_serie = " + Numero(item.OsSerie) + @" and os_num = " + Numero(item.OsNum);
                smart.Execute(sql);
                sql = "UPDATE arq_intconc_clickvita SET arquivo = '" + Texto(file) + @"' WHERE  os_serie = " + Numero(item.OsSerie) + @" and os_num= " + Numero(item.OsNum) + @" AND tipo = 'BASE64';";
                smart.Execute(sql);
                sw.Stop();
                Console.WriteLine($"GeraLaudoIndividualConcatenadoJuntar: FIM serie: {item.OsSerie} OS: {item.OsNum.ToString()} itens: {item.OsSmmNUm} - Levou {sw.Elapsed.TotalSeconds} segundo(s) para ser executado");
                UtilSmart.RegistrarLogWindows($"GeraLaudoIndividualConcatenadoJuntar: FIM serie: {item.OsSerie} OS: {item.OsNum.ToString()} itens: {item.OsSmmNUm} - Levou {sw.Elapsed.TotalSeconds} segundo(s) para ser executado");
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the OS keeps whatever status it had reached, such as
                // EM_PROCESSAMENTO.
                Console.WriteLine($"GeraLaudoIndividualConcatenadoJuntar: ERRO serie: {item.OsSerie} OS: {item.OsNum.ToString()} itens: {item.OsSmmNUm} - mensagem: {ex.Message}");
                UtilSmart.RegistrarLogErroWindows($"GeraLaudoIndividualConcatenadoJuntar: ERRO serie: {item.OsSerie} OS: {item.OsNum.ToString()} itens: {item.OsSmmNUm} - mensagem: {ex.Message}");
            }
            finally
            {
                // Interlocked keeps the decrement atomic when several calls run on different
                // threads against the same counter.
                System.Threading.Interlocked.Decrement(ref paralelos);
            }
        }
        /// <summary>
        /// Throttle that counts every process named geralaudo on the machine, not only ones this
        /// instance started. At or above the limit the item is requeued and "" returned: with a
        /// limit of 4, four running requeue it, three let it run synchronously through
        /// GeraLaudoIndividual.
        /// </summary>
        public string GeraLaudoIndividualQtdProcessos(FilaRCLClickvita item, int totalProcessosParalelos, int tempoParaProcessarMinutos)
        {
            Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessos aguardando: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
            UtilSmart.RegistrarLogWindows($"GeraLaudoIndividualQtdProcessos aguardando: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
            if (Process.GetProcessesByName("geralaudo").Count() >= totalProcessosParalelos)
            {
                ColocarNaFilaNovamente(item);
                Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessos_ColocanarNaFilaNovamente: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
                UtilSmart.RegistrarLogWindows($"GeraLaudoIndividualQtdProcessos_ColocanarNaFilaNovamente: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
                return "";
            }
            Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessos inicio: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
            UtilSmart.RegistrarLogWindows($"GeraLaudoIndividualQtdProcessos inicio: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
            return GeraLaudoIndividual(item, totalProcessosParalelos);
        }
        /// <summary>
        /// Same throttle keyed on processes named geralaudoConcatenar; requeuing resets the whole
        /// OS to PENDENTE.
        /// </summary>
        public string GeraLaudoIndividualQtdProcessosConcatenados(FilaEnvioClickvita item, int totalProcessosParalelos, int tempoParaProcessarMinutos)
        {
            Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessosConcatenados aguardando: os: {item.OsNum} serie: {item.OsSerie} items: {item.OsSmmNUm} totalProcessosParalelos:{totalProcessosParalelos}");
            if (Process.GetProcessesByName("geralaudoConcatenar").Count() >= totalProcessosParalelos)
            {
                ColocanarNaFilaNovamenteConcatenado(item);
                Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessosConcatenadosFila: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
                return "";
            }
            Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessosConcatenados inicio: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
            return GeraLaudoIndividualConcatenado(item, totalProcessosParalelos);
        }
        /// <summary>
        /// Same gate and delegation as GeraLaudoIndividualQtdProcessosConcatenados: it too calls
        /// GeraLaudoIndividualConcatenado.
        /// </summary>
        public string GeraLaudoIndividualQtdProcessosConcatenadosJuntar(FilaEnvioClickvita item, int totalProcessosParalelos, int tempoParaProcessarMinutos)
        {
            Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessosConcatenados aguardando: os: {item.OsNum} serie: {item.OsSerie} items: {item.OsSmmNUm} totalProcessosParalelos:{totalProcessosParalelos}");
            if (Process.GetProcessesByName("geralaudoConcatenar").Count() >= totalProcessosParalelos)
            {
                ColocanarNaFilaNovamenteConcatenado(item);
                Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessosConcatenadosFila: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
                return "";
            }
            Constantes.WriteLineLog($"GeraLaudoIndividualQtdProcessosConcatenados inicio: os: {item.OsNum} serie: {item.OsSerie} item: {item.OsSmmNUm}");
            return GeraLaudoIndividualConcatenado(item, totalProcessosParalelos);
        }
        /// <summary>
        /// Matches on series, number and item rather than ID, so every queue row for that item
        /// returns to PENDENTE, and dthr_insert is refreshed to now. Numero needs OsSmmNUm to be
        /// one integer or it throws before the update.
        /// </summary>
        public void ColocarNaFilaNovamente(FilaRCLClickvita item)
        {
            var smart = _iconexaoDB.getInstacia();
            smart.Execute($"UPDATE fila_rcl_clickvita SET STATUS_FILA ='PENDENTE', dthr_insert='{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}' WHERE os_serie =" + Numero(item.OsSerie) + @" and os_num=" + Numero(item.OsNum) + @" and os_smm_num=" + Numero(item.OsSmmNUm));
        }
        /// <summary>
        /// Resets every row of the OS regardless of os_smm_nums and leaves its dates untouched.
        /// </summary>
        public void ColocanarNaFilaNovamenteConcatenado(FilaEnvioClickvita item)
        {
            var smart = _iconexaoDB.getInstacia();
            smart.Execute($"UPDATE arq_intconc_clickvita SET STATUS ='PENDENTE' WHERE os_serie =" + Numero(item.OsSerie) + @" and os_num=" + Numero(item.OsNum));
        }
        /// <summary>
        /// Timeout sweep for geralaudo: each process running longer than tempoMinutos*60 seconds
        /// (600 for 10) has its unfinished rows returned to PENDENTE and is then force-killed with
        /// taskkill /F. Processes whose start time Constantes.DataInicioProcesso cannot give are
        /// skipped.
        /// </summary>
        public void ResetarStatusLaudosComTempoAltoProcessamentoProcessId(int tempoMinutos)
        {
            var smart = _iconexaoDB.getInstacia();
            var processos = Process.GetProcessesByName("geralaudo");
            foreach (var p in processos)
            {
                var dtInicioProcessamento = Constantes.DataInicioProcesso(p.Id);
                if (dtInicioProcessamento == null) continue;
                var NumberOfSecondsRunning = DateTime.Now.Subtract((DateTime)dtInicioProcessamento).TotalSeconds;
                if (NumberOfSecondsRunning > (tempoMinutos * 60))
                {
                    var ProcessoIdFinalizado = p.Id;
                    var SegundosAtivo = DateTime.Now.Subtract((DateTime)dtInicioProcessamento).TotalSeconds.ToString();
                    try
                    {
                        // Rows are found through PROCESSO_ID, the id GeraLaudoIndividual stored,
                        // and PROCESSADO rows are left alone.
                        smart.Execute(string.Format($"UPDATE fila_rcl_clickvita SET STATUS_FILA ='PENDENTE' WHERE processo_id = '{p.Id}' and STATUS_FILA <> 'PROCESSADO'"));
                        Process.Start("taskkill", "/F /PID " + ProcessoIdFinalizado);
                        Constantes.WriteLineLog($"ProcesasarLaudoService_ResetarStatusLaudosComTempoAltoProcessamentoProcessId: Finalizado o ProcessId: {ProcessoIdFinalizado} estava processando a {SegundosAtivo} segundos.");
                    }
                    finally
                    {
                        Constantes.WriteLineLog($"ProcesasarLaudoService_ResetarStatusLaudosComTempoAltoProcessamentoProcessId: Erro ao finalizar processo: {ProcessoIdFinalizado} alto tempo de processamento.");
                    }
                }
            }
        }
        /// <summary>
        /// Sweep by process name using Process.StartTime. Over-age processes are killed and
        /// awaited, and then the table for that name has its rows with that PROCESSO_ID reset:
        /// fila_rcl_clickvita for GERALAUDO() and arq_intconc_clickvita for GERALAUDOCONCATENAR().
        /// Any other name is only killed.
        /// </summary>
        public void ResetarStatusLaudosComTempoAltoProcessamentoProcessIdNew(string processoNome, int tempoMinutos)
        {
            var smart = _iconexaoDB.getInstacia();
            var processName = processoNome;
            TimeSpan maxDuration = TimeSpan.FromMinutes(tempoMinutos);
            var processos = Process.GetProcessesByName(processName);
            foreach (var process in processos)
            {
                try
                {
                    if (DateTime.Now - process.StartTime > maxDuration)
                    {
                        Console.WriteLine($"Finalizando processo {process.ProcessName}-{process.Id} iniciado em {process.StartTime}");
                        Constantes.WriteLineLog($"Finalizando processo {process.ProcessName}-{process.Id} iniciado em {process.StartTime}");
                        // Waiting for exit makes the reset below happen only after the process has
                        // ended.
                        process.Kill();
                        process.WaitForExit();
                        if (processoNome == Constantes.GERALAUDO())
                        {
                            smart.Execute(string.Format($"UPDATE fila_rcl_clickvita SET STATUS_FILA ='PENDENTE' WHERE processo_id = '{process.Id}' and STATUS_FILA <> 'PROCESSADO'"));
                        }
                        if (processoNome == Constantes.GERALAUDOCONCATENAR())
                        {
                            smart.Execute(string.Format($"UPDATE arq_intconc_clickvita SET status ='PENDENTE' WHERE processo_id = '{process.Id}' and status <> 'PROCESSADO'"));
                        }
                        Console.WriteLine("Processo finalizado.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Erro ao tentar finalizar o processo " + process.ProcessName + ": " + ex.Message);
                    continue;
                }
            }
        }
        public void AtualizaJobId(FilaRCLClickvita item, string jobId)
        {
            var smart = _iconexaoDB.getInstacia();
            Constantes.WriteLineLog("Atualizando o JOBID");
            // Quotes in jobId are doubled; a null jobId writes an empty string because
            // concatenating null yields nothing.
            smart.Execute("UPDATE fila_rcl_clickvita SET JOB_ID ='" + jobId?.Replace("'", "''") + @"' WHERE ID = '" + Texto(item.Id) + @"'");
        }
        /// <summary>
        /// Counts EM_PROCESSAMENTO queue rows, reading only the first result row; 0 when no row
        /// comes back or the value does not parse.
        /// </summary>
        public int GetTotalProcess()
        {
            var sql = "select count(*) totalProcessos from fila_rcl_clickvita where status_fila = 'EM_PROCESSAMENTO'";
            DataSet dsMinhaLista = _iconexaoDB.getInstacia().getDataSet(sql);
            var qtd = 0;
            foreach (DataRow row in dsMinhaLista.Tables[0].Rows)
            {
                int.TryParse(row["totalProcessos"].ToString(), out qtd);
                break;
            }
            return qtd;
        }
        /// <summary>
        /// Returns the trimmed status of the first row of iniDistribuicaoLaudos, or "D" when the
        /// table is empty.
        /// </summary>
        public string consultaProcessamento()
        {
            var smart = _iconexaoDB.getInstacia();
            var sql = "select status from iniDistribuicaoLaudos";
            var ds = smart.getDataSet(sql);
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                return row["status"].ToString().Trim();
            }
            return "D";
        }
        public void AtualizaStatusProcessamento(string status)
        {
            // Updates status on every row of the table, with quotes doubled; a null status writes
            // an empty string.
            _iconexaoDB.getInstacia().Execute("update iniDistribuicaoLaudos set status='" + status?.Replace("'", "''") + "'");
        }
        /// <summary>
        /// Orphan cleanup: each EM_PROCESSAMENTO row whose processo_id matches no running geralaudo
        /// process goes back to PENDENTE. A null or empty processo_id matches nothing, so rows
        /// whose id was never set or was cleared are reset too.
        /// </summary>
        public void LimparProcessosProcessandoSemParNaMemoria()
        {
            var smart = _iconexaoDB.getInstacia();
            var sql = "select id, processo_id from fila_rcl_clickvita where STATUS_FILA = 'EM_PROCESSAMENTO'";
            var ds = execConsultaDados(sql, smart);
            if (ds != null)
            {
                foreach (DataRow value in ds.Tables[0].Rows)
                {
                    var existe = false;
                    // The process list is read again for each row, and Trim allows for padded
                    // column values.
                    foreach (var process in Process.GetProcessesByName("geralaudo"))
                    {
                        if (process.Id.ToString() == value["processo_id"].ToString().Trim())
                        {
                            existe = true;
                        }
                    }
                    if (!existe)
                    {
                        smart.Execute("update fila_rcl_clickvita set STATUS_FILA='PENDENTE' WHERE ID='" + Texto(value["id"].ToString()) + "' AND STATUS_FILA <> 'PROCESSADO'");
                    }
                }
            }
        }
        /// <summary>
        /// Returns null rather than an empty set when the first table has no rows, so callers test
        /// for null, as LimparProcessosProcessandoSemParNaMemoria does.
        /// </summary>
        public DataSet execConsultaDados(string query, Smart smart)
        {
            DataSet ds = smart.getDataSet(query);
            if (ds.Tables[0].Rows.Count > 0) { return ds; }
            return null;
        }

        /// <summary>
        /// Quote-doubling for text placed between single quotes: it's becomes it''s;
        /// Convert.ToString turns null into an empty string.
        /// </summary>
        private static string Texto(object valor)
        {
            return Convert.ToString(valor).Replace("'", "''");
        }

        /// <summary>
        /// Parses and reprints as a plain invariant integer, so only digits with an optional sign
        /// and surrounding whitespace pass: " 042" gives "42". Non-integer text throws
        /// FormatException and out-of-range values throw OverflowException, before any SQL runs.
        /// </summary>
        private static string Numero(string valor)
        {
            return long.Parse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the same list object BuscarRCLS reads, so changes made through it affect the
        /// next read.
        /// </summary>
        public List<DatasExecucao> getdatasExecucao()
        {
            return datasExecucao;
        }

        public void setdatasExecucao(List<DatasExecucao> listadt)
        {
            // Stores the caller's list itself, not a copy; later changes the caller makes to it
            // are seen by BuscarRCLS.
            datasExecucao = listadt;
        }
    }
}
