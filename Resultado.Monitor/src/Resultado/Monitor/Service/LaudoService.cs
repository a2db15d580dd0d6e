/*
 * Runs a staged pipeline over laudo queues and decides what gets sent again. GerarLaudo queues
 * rows through IInsereLaudoNaFila and starts one generation task per row. GerarLaudosConcatenados,
 * IntegrarLaudo and EnviarLaudos read rows through IEnviaLaudo, mark them, and hand each row or OS
 * group to a background Task. AtualizaStatusExame walks a stored date forward one day per
 * successful run. Throttling uses either the count of running OS processes with a configured name
 * or a shared counter that the worker is given by ref. The public DataAtualDiasBuscar and
 * datasExecucao fields are shared state: when DataAtualDiasBuscar is positive, a stage rebuilds
 * datasExecucao as a single window starting that many days back and hands it to the collaborators
 * before it queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.servico;

namespace Resultado.Monitor.Service
{
    /// <summary>
    /// Several methods read and rebuild the public fields below with no locking. Callers set
    /// DataAtualDiasBuscar, datasExecucao and ConcatenarLaudoGeralaudo before calling a stage, and
    /// concurrent stage calls on one instance share them.
    /// </summary>
    public class LaudoService
    {
        /// <summary>
        /// This class only sequences calls to these three collaborators. Every query, status change
        /// and send goes through one of them, except the ad hoc SQL strings built later in this
        /// class.
        /// </summary>
        private readonly IProcessaLaudo _iprocessaLaudo;
        private readonly IEnviaLaudo _ienviaLaudo;
        private readonly IInsereLaudoNaFila _insereLaudoNaFila;

        /// <summary>
        /// Day offset. When it is above zero, GerarLaudo, IntegrarLaudo, EnviarLaudos and
        /// GerarLaudosConcatenados ignore any window they were given and use midnight of today
        /// minus this many days as the start. Zero, set by the constructor, keeps the caller's
        /// dates.
        /// </summary>
        public int DataAtualDiasBuscar;
        /// <summary>
        /// Only the first entry is read, by GerarLaudo when DataAtualDiasBuscar is zero. Each stage
        /// replaces this list with a one-entry list when DataAtualDiasBuscar is positive, so a list
        /// set by the caller is lost after such a call.
        /// </summary>
        public List<DatasExecucao> datasExecucao = new List<DatasExecucao>();
        /// <summary>
        /// GerarLaudosConcatenados takes the process-count path only when this is exactly "S".
        /// Null, lowercase or any other value selects the counter path.
        /// </summary>
        public string ConcatenarLaudoGeralaudo;
        public int QuantidadeRegistros;


        /// <summary>
        /// The list and the day offset both start empty, so the first GerarLaudo call uses the
        /// dates passed in unless the caller sets these fields first.
        /// </summary>
        public LaudoService(IProcessaLaudo processaLaudo, IEnviaLaudo ienviaLaudo, IInsereLaudoNaFila insereLaudoNaFila)
        {
            _iprocessaLaudo = processaLaudo;
            _ienviaLaudo = ienviaLaudo;
            _insereLaudoNaFila = insereLaudoNaFila;
            datasExecucao = new List<DatasExecucao>();
            DataAtualDiasBuscar = 0;
        }

        #region reprocessa o status    


        /// <summary>
        /// Passes straight through to IProcessaLaudo with the same process name and minutes.
        /// </summary>
        public void ResetarStatusLaudosComTempoAltoProcessamentoProcessIdNew(string processoNome, int tempoMinutos)
        {
            _iprocessaLaudo.ResetarStatusLaudosComTempoAltoProcessamentoProcessIdNew(processoNome, tempoMinutos);
        }

        #endregion reprocessa o status    

        #region

        /// <summary>
        /// Works in three stages: fix the date window, queue rows through InserirNaFila, then read
        /// them back with BuscarRCLS and start one background generation per row. Each stage
        /// failure is logged and rethrown with a stage prefix, so later stages never run after an
        /// earlier one fails. The method returns once every row has been handed to a task, not when
        /// generation finishes.
        /// </summary>
        public void GerarLaudo(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, String retroativo)

        {
            Console.WriteLine($"[01] - GerarLaudo: periodos_quantidade: {datasExecucao.Count}, diasbuscar: {DataAtualDiasBuscar}");
            UtilSmart.RegistrarLogWindows($"[01] - GerarLaudo: periodos_quantidade: {datasExecucao.Count}, diasbuscar: {DataAtualDiasBuscar}");

            // A positive day offset wins over both the arguments and any datasExecucao the caller
            // set.
            if (DataAtualDiasBuscar > 0)
            {
                datasExecucao = new List<DatasExecucao>();

                // With DataAtualDiasBuscar = 3, this is the date three days before today at
                // 00:00:00, formatted as yyyy-MM-dd HH:mm:ss.
                dataCorteIni = DateTime.Now.AddDays(DataAtualDiasBuscar * -1).Date.ToString("yyyy-MM-dd HH:mm:ss");

                Console.WriteLine($"[01] - GerarLaudo: diasbuscar: {DataAtualDiasBuscar}, dtfiltro: {dataCorteIni}");
                UtilSmart.RegistrarLogWindows($"[01] - GerarLaudo: diasbuscar: {DataAtualDiasBuscar}, dtfiltro: {dataCorteIni}");

                DatasExecucao item;
                item = new DatasExecucao();
                item.Final = null;
                item.Inicial = dataCorteIni;
                item.Quantidade = 0;
                item.Nome = "";
                datasExecucao.Add(item);

                // Both collaborators receive the same list instance, so they see the same
                // one-entry window that GerarLaudo just built.
                _insereLaudoNaFila.setdatasExecucao(datasExecucao);

                _iprocessaLaudo.setdatasExecucao(datasExecucao);
                // The two values are swapped. InserirNaFila then receives the caller's
                // dataCorteFin as its first date and the computed start as its second.
                String dataCorte = dataCorteFin;

                dataCorteFin = dataCorteIni;
                dataCorteIni = dataCorte;

            }
            else
            if (datasExecucao.Count > 0)
            {

                // Only non-null values from the first entry override the arguments. A missing
                // Final or Inicial keeps the caller's value for that side.
                if (datasExecucao.FirstOrDefault().Final != null)
                {
                    dataCorteFin = datasExecucao.FirstOrDefault().Final;
                }

                if (datasExecucao.FirstOrDefault().Inicial != null)
                {
                    dataCorteIni = datasExecucao.FirstOrDefault().Inicial;
                }

                // Only when the first entry has both dates is retroativo forced to "S" and the
                // pair swapped, the same swap as in the day-offset branch. With only one date set,
                // no swap happens.
                if (datasExecucao.FirstOrDefault().Final != null && datasExecucao.FirstOrDefault().Inicial != null)
                {
                    retroativo = "S";
                    String dataCorte = dataCorteFin;

                    dataCorteFin = dataCorteIni;
                    dataCorteIni = dataCorte;

                }

            }

            Constantes.WriteLineLog("GerarLaudo gerar pendentes");

            try
            {
                // Queueing runs before the read below. If it throws, nothing is read or launched
                // in this call.
                _insereLaudoNaFila.InserirNaFila(dataCorteIni, dataCorteFin, retroativo);
            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("GerarLaudo.InserirNaFila - Erro ao carregar Distribuição de Laudos",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);

                UtilSmart.RegistrarLogErroWindows($"GerarLaudo.InserirNaFila: " + ex.Message);
                // The new exception carries only the stage prefix and the message. The stack trace
                // survives only in the local log written just above.
                throw new Exception("GerarLaudo.InserirNaFila: " + ex.Message);
            }



            // Buscar registros na fila
            List<FilaRCLClickvita> minhaLista = new List<FilaRCLClickvita>();
            try
            {
                // The rows processed below are whatever BuscarRCLS returns now, which can include
                // rows queued before this call.
                minhaLista = _iprocessaLaudo.BuscarRCLS();

                Console.WriteLine($"[01] - GerarLaudo->BuscarRCLS: encontrados: {minhaLista.Count} registros");
                UtilSmart.RegistrarLogWindows($"[01] - GerarLaudo->BuscarRCLS: encontrados: {minhaLista.Count} registros");

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("GerarLaudo.BuscarRCLS - Erro ao carregar Distribuição de Laudos",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                UtilSmart.RegistrarLogErroWindows($"LaudoService.BuscarRCLS: " + ex.Message);
                throw new Exception("LaudoService.BuscarRCLS: " + ex.Message);

            }


            #region loop processa item


            try
            {
                Constantes.WriteLineLog("LaudoService.GeraLaudo possui: " + minhaLista.Count().ToString() + " para serem processados.");
                var processCount = Process.GetProcessesByName(Constantes.GERALAUDO()).Length;
                // Each row is dispatched one at a time. The foreach variable is scoped to each
                // iteration in C#, so every task captures its own item.
                foreach (FilaRCLClickvita item in minhaLista)
                {

                    String jobId = "";

                    // adiciona dentro do laco desta forma ele sempre verifica os processos e contabiliza
                    Process[] processosGerador = Process.GetProcessesByName(Constantes.GERALAUDO());

                    // The throttle counts OS processes with the configured name, not the tasks
                    // started here. totalProcessosParalelos must be at least 1, or this wait never
                    // ends. Example: with a cap of 3 and 3 processes running, the loop polls once
                    // per second until one exits.
                    while (processosGerador.Length >= totalProcessosParalelos)
                    {
                        System.Threading.Thread.Sleep(1000);
                        processosGerador = Process.GetProcessesByName(Constantes.GERALAUDO());
                    }

                    // processa laudo de uma os individualmente
                    Task.Run(async () =>
                    {
                        // The task is not awaited. An exception thrown here does not reach the
                        // catch around this loop, and this method can return while these calls are
                        // still running.
                        _iprocessaLaudo.GeraLaudoIndividualQtdProcessos(item, totalProcessosParalelos, tempoParaProcessarMinutos);
                    });

                    // The one-second pause spaces the launches. The check above only sees
                    // processes already running, so a task that has not yet started its process is
                    // not counted.
                    System.Threading.Thread.Sleep(1000);
                    Constantes.WriteLineLog($"LaudoService.GeraLaudo base64 do laudo - jobId: " + jobId + " os: " + item.OsNum + " serie: " + item.OsSerie + " item: " + item.OsSmmNUm);
                    UtilSmart.RegistrarLogWindows($"LaudoService.GeraLaudo base64 do laudo - jobId: " + jobId + " os: " + item.OsNum + " serie: " + item.OsSerie + " item: " + item.OsSmmNUm);

                }


            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("LaudoService.GeraLaudo - Erro ao carregar Distribuição de Laudos",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                UtilSmart.RegistrarLogErroWindows($"LaudoService.GeraLaudo: " + ex.Message);
                throw new Exception("LaudoService.GeraLaudo: " + ex.Message);
            }






            #endregion


        }

        #endregion



        #region AtualizaStatusExame

        /// <summary>
        /// Finds exams whose status changed in a date window, then for each OS inserts integration
        /// files, builds the entries without PDF, and sends them through EnviarExame. The window
        /// ends on the stored last-run date. After all OS are handled, that date moves forward by
        /// at most one day.
        /// </summary>
        public void AtualizaStatusExame(string dataCorteIni, int totalProcessosParalelos, int tempoParaProcessarMinutos, string retroativo, string urlReq, string urlExame, string logarDadosClickVita)
        {

            LogService log = new LogService();
            // The stored date comes back as yyyy-MM-dd, so a time suffix can be appended directly
            // below.
            string dataCorteFin = BuscaUltimaDataExecStatusExame();


            try
            {
                // O primeiro dia de busca é flexível mas os demais é um atrás do outro, por isso os campos data corte ini e fin se sobresceveram
                if (retroativo == "S")
                {
                    // Retroactive mode spans from the caller's start date to the end of the stored
                    // day. The caller's value must be a bare date, because a time is appended
                    // here.
                    dataCorteIni = dataCorteIni + " 00:00:00";
                    dataCorteFin = dataCorteFin + " 23:59:59";
                }
                else
                {
                    // a data incial pega da data da data final da ultima execucao salva no appsettings
                    dataCorteIni = dataCorteFin + " 00:00:00";
                    // Non-retroactive mode covers exactly one stored day, from 00:00:00 to
                    // 23:59:59. Repeated runs therefore walk forward one day at a time as the date
                    // advances.
                    dataCorteFin = dataCorteFin + " 23:59:59";

                }

                Constantes.WriteLineLog("Atualiza status dos exames recuperando os que tiveram status alterados. DtIni: " + dataCorteIni + " DtFim: " + dataCorteFin);
                Console.WriteLine("Atualiza status dos exames recuperando os que tiveram status alterados. DtIni: " + dataCorteIni + " DtFim: " + dataCorteFin);
                // The full row list is kept and passed to each per-OS call below, so those calls
                // receive every row and not only the rows of their own OS.
                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscaExamesNaoIntegrados(dataCorteIni, dataCorteFin);

                // Agrupando lista por numero e serie da os
                var listaAgrupadaOSSerieAscDesc = from lista in minhaLista
                                                  group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                                  select new
                                                  {
                                                      // Only the group key and the status of the order's first
                                                      // row are used afterwards. Grouping removes duplicate
                                                      // OS/series pairs, so each OS is handled once even when
                                                      // it has several items.
                                                      grupos.Key,
                                                      ListAsc = grupos.OrderBy(x => x.OsNum),
                                                      ListDesc = grupos.OrderBy(x => x.OsSerie),

                                                  };

                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                // Within a group every row shares OsNum, so ordering by OsNum leaves the rows in
                // their fetched order. RclStat is therefore the status of the first fetched row of
                // that OS.
                listaAgrupadaOSSerieAscDesc.ToList().ForEach(x => { listaOs.Add(new OsAgrupada { OsNum = x.Key.OsNum, OsSerie = x.Key.OsSerie, RclStat = x.ListAsc.First().status }); });

                Constantes.WriteLineLog("Atualiza status dos exames " + listaOs.Count().ToString() + "recuperados.");
                Console.WriteLine("Atualiza status dos exames " + listaOs.Count().ToString() + "recuperados. Regs: " + listaOs.Count().ToString() + " Tot: " + listaAgrupadaOSSerieAscDesc.Count().ToString());

                int contadorParalelos = listaOs.Count();
                foreach (OsAgrupada itemOs in listaOs)
                {

                    // Salvando registros para integracao clickvita
                    _ienviaLaudo.InsereArquivosIntegracaoClickVita(itemOs, minhaLista);

                    String jobId = "";

                    // The per-OS steps run in sequence on this thread: insert the files, build the
                    // entries, then send. One OS is finished before the next starts.
                    _ienviaLaudo.MontaLaudosSemPDF(itemOs, minhaLista, urlReq, urlExame, tempoParaProcessarMinutos, totalProcessosParalelos);

                    Constantes.WriteLineLog("Atualiza status dos exames - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);
                    Console.WriteLine("Atualiza status dos exames - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);

                    // EnviarExame reads its own rows again and keeps only this OS. What it sends
                    // depends on the queue state after the two calls above.
                    EnviarExame(urlReq, urlExame, logarDadosClickVita, itemOs.OsSerie, itemOs.OsNum);

                }
                Constantes.WriteLineLog("LaudoService.AtualizaStatusExame - EnviaExame");

                // This runs only after every OS succeeded. Any exception in the loop skips it, so
                // the same day is covered again on the next run.
                AtualizaDataUtimaExecucaoStatus();

            }
            catch (Exception ex)
            {
                log.LogArquivoLocal("GerarLaudo.InserirNaFila - Erro ao carregar Distribuição de Laudos",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("GerarLaudo.InserirNaFila: " + ex.Message);
            }
        }

        #endregion

        #region envia exames




        /// <summary>
        /// Sends one OS synchronously. It reads the rows ready to send, keeps those matching the
        /// given serie and number, sends them, sets the job id, and records the status-control
        /// rows. Exceptions are logged through LogService and rethrown.
        /// </summary>
        public void EnviarExame(string urlReq, string urlExame, string logarDadosClickVita, string osm_serie, string osm_num)
        {

            LogService log = new LogService();
            Constantes.WriteLineLog("Enviar Exame integrando com clickvita");

            try
            {
                // BuscarLaudosConcatenarIntegrar returns every pending row. The filter then
                // narrows them to one OS, so the grouping below yields zero or one group.
                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosConcatenarIntegrar().Where(x => x.OsSerie == osm_serie && x.OsNum == osm_num).ToList();

                // Agrupando lista por numero e serie da os
                var listaAgrupadaOSSerieAscDesc = from lista in minhaLista
                                                  group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                                  select new
                                                  {
                                                      grupos.Key,
                                                      ListAsc = grupos.OrderBy(x => x.OsNum),
                                                      ListDesc = grupos.OrderBy(x => x.OsSerie),

                                                  };

                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                listaAgrupadaOSSerieAscDesc.ToList().ForEach(x => { listaOs.Add(new OsAgrupada { OsNum = x.Key.OsNum, OsSerie = x.Key.OsSerie }); });


                foreach (OsAgrupada itemOs in listaOs)
                {
                    String jobId = "";

                    // The counter is a local passed by ref and is never read after the call. It
                    // exists only to satisfy the signature.
                    int contadorParalelos = 2;

                    // The last argument is false here and true in EnviarLaudos, where the same
                    // method runs in background tasks.
                    _ienviaLaudo.EnviarLaudosConcatenados(itemOs, minhaLista, urlReq, urlExame, logarDadosClickVita, ref contadorParalelos, false);

                    // atualizando o status da fila para 04
                    _ienviaLaudo.AtualizaJobId(itemOs.OsNum, itemOs.OsSerie, jobId);

                    Constantes.WriteLineLog("Enviar Exame - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);
                    // The status-control insert comes after the job-id update, so it runs only
                    // when the send and the update did not throw.
                    _ienviaLaudo.InsereControleStatusClickvita(itemOs, minhaLista);
                }


            }
            catch (Exception ex)
            {
                log.LogArquivoLocal("IntegrarLaudo.IntegrarLaudo - Erro ao carregar Distribuição de Laudos",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudo: " + ex.Message);
            }

        }
        #endregion



        #region integra laudo

        /// <summary>
        /// Sends report rows grouped by OS. Every fetched row is marked first, then each OS group
        /// is handed to a background EnviarLaudos call. The number of running calls is limited by a
        /// counter that the worker receives by ref.
        /// </summary>
        public void IntegrarLaudo(string urlReq, string urlExame, string ignorar, int tempoParaProcessarMinutos, int totalProcessosParalelos)
        {

            Constantes.WriteLineLog("IntegrarLaudo integrando com click vita");

            try
            {
                if (DataAtualDiasBuscar > 0)
                {
                    datasExecucao = new List<DatasExecucao>();

                    DatasExecucao item;
                    item = new DatasExecucao();
                    item.Final = null;
                    // Only IEnviaLaudo receives the window here. IProcessaLaudo keeps whatever
                    // list it was given earlier.
                    item.Inicial = DateTime.Now.AddDays(DataAtualDiasBuscar * -1).Date.ToString("yyyy-MM-dd HH:mm:ss");
                    item.Quantidade = 0;
                    item.Nome = "";
                    datasExecucao.Add(item);
                    _ienviaLaudo.setdatasExecucao(datasExecucao);

                    Console.WriteLine($"[02] - IntegrarLaudo: diasbuscar: {DataAtualDiasBuscar}, dtfiltro: {datasExecucao.FirstOrDefault().Inicial}");
                    UtilSmart.RegistrarLogWindows($"[02] - IntegrarLaudo: diasbuscar: {DataAtualDiasBuscar}, dtfiltro: {datasExecucao.FirstOrDefault().Inicial}");



                }

                // The ignorar value is passed unchanged to BuscarLaudos, which decides what it
                // filters.
                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudos(ignorar);

                Console.WriteLine($"[02] - IntegrarLaudo->BuscarLaudos: encontrados: {minhaLista.Count} registros");
                UtilSmart.RegistrarLogWindows($"[02] - IntegrarLaudo->BuscarLaudos: encontrados: {minhaLista.Count} registros");

                // Agrupando lista por numero e serie da os
                var listaAgrupadaOSSerieAscDesc = from lista in minhaLista
                                                  group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                                  select new
                                                  {
                                                      grupos.Key,
                                                      ListAsc = grupos.OrderBy(x => x.OsNum),
                                                      ListDesc = grupos.OrderBy(x => x.OsSerie),

                                                  };



                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                listaAgrupadaOSSerieAscDesc.ToList().ForEach(x => { listaOs.Add(new OsAgrupada { OsNum = x.Key.OsNum, OsSerie = x.Key.OsSerie }); });


                #region set all Os como processando
                // setando todos os registros encontrados como processando
                foreach (FilaEnvioClickvita itemOSG in minhaLista)
                {
                    // Marking is done per row, by OS number, serie and item, and it finishes for
                    // all rows before any send task starts.
                    _ienviaLaudo.AtualizaStatusFila(itemOSG.OsNum, itemOSG.OsSerie, itemOSG.OsSmmNUm);
                }
                #endregion


                // The counter is shared between this loop and the tasks. It is raised here with
                // Interlocked and can only fall through the ref argument given to EnviarLaudos.
                int contadorParalelos = 0;

                Console.WriteLine($"[02] - IntegrarLaudo->BuscarLaudos_listaOs: encontrados: {listaOs.Count} registros");
                UtilSmart.RegistrarLogWindows($"[02] - IntegrarLaudo->BuscarLaudos_listaOs: encontrados: {listaOs.Count} registros");

                foreach (OsAgrupada itemOs in listaOs)
                {
                    String jobId = "";

                    // The slot is counted before the wait, which lasts while the running tasks
                    // and this one are over the cap. With a cap of 1, the first item starts at once.
                    Interlocked.Increment(ref contadorParalelos);

                    // The wait is a one-second poll on the captured counter. It ends only when a
                    // running EnviarLaudos call lowers the counter. Example: with a cap of 2, the
                    // third OS waits until the counter drops from 3 to 2.
                    while (contadorParalelos > totalProcessosParalelos)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    Task.Run(async () =>
                    {
                        // The lambda captures contadorParalelos, so the ref points at the shared
                        // variable and not at a copy. Exceptions inside the task do not reach this
                        // method's catch.
                        _ienviaLaudo.EnviarLaudos(itemOs, minhaLista, urlReq, urlExame, tempoParaProcessarMinutos, totalProcessosParalelos, ref contadorParalelos);
                    });

                    // A short pause between launches. The counter check alone decides whether the
                    // next one may start.
                    Thread.Sleep(100);

                    Constantes.WriteLineLog("LaudoService.IntegrarLaudo - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);
                }


            }
            catch (Exception ex)
            {
                Constantes.WriteLineLog("IntegrarLaudo integrando com click vita" + ex.Message + " - " + ex.StackTrace);
                UtilSmart.RegistrarLogErroWindows("IntegrarLaudo integrando com click vita" + ex.Message + " - " + ex.StackTrace);
                Constantes.LogArquivoLocal("IntegrarLaudo.IntegrarLaudo - Erro ao carregar Distribuição de Laudos",
                     ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudo: " + ex.Message);
            }

        }
        #endregion

        #region integra laudo enviados

        /// <summary>
        /// Same shape as IntegrarLaudo, but for rows ready to be sent in concatenated form. OS
        /// groups are marked with AtualizaStatusFilaConcatenadoEnvio, and the background call is
        /// EnviarLaudosConcatenados.
        /// </summary>
        public void EnviarLaudos(string urlReq, string urlExame, string logarDadosClickVita, int totalProcessosParalelos)
        {

            Constantes.WriteLineLog("Enviar Laudos integrando com clickvita");

            try
            {
                if (DataAtualDiasBuscar > 0)
                {
                    datasExecucao = new List<DatasExecucao>();

                    DatasExecucao item;
                    item = new DatasExecucao();
                    item.Final = null;
                    item.Inicial = DateTime.Now.AddDays(DataAtualDiasBuscar * -1).Date.ToString("yyyy-MM-dd HH:mm:ss");
                    item.Quantidade = 0;
                    item.Nome = "";
                    datasExecucao.Add(item);

                    _ienviaLaudo.setdatasExecucao(datasExecucao);

                    Console.WriteLine($"[04] - EnviarLaudos: diasbuscar: {DataAtualDiasBuscar}, dtfiltro: {datasExecucao.FirstOrDefault().Inicial}");
                }

                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosConcatenarIntegrar();

                Console.WriteLine($"[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar: encontrados: {minhaLista.Count} registros");

                // Agrupando lista por numero e serie da os
                var listaAgrupadaOSSerieAscDesc = from lista in minhaLista
                                                  group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                                  select new
                                                  {
                                                      grupos.Key,
                                                      ListAsc = grupos.OrderBy(x => x.OsNum),
                                                      ListDesc = grupos.OrderBy(x => x.OsSerie),

                                                  };



                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                listaAgrupadaOSSerieAscDesc.ToList().ForEach(x => { listaOs.Add(new OsAgrupada { OsNum = x.Key.OsNum, OsSerie = x.Key.OsSerie }); });


                #region set all Os como processando
                // setando todos os registros encontrados como processando
                foreach (OsAgrupada itemOs in listaOs)
                {
                    // Marking here is per OS group, not per row as in IntegrarLaudo, so an OS with
                    // several items is marked once.
                    _ienviaLaudo.AtualizaStatusFilaConcatenadoEnvio(itemOs.OsNum, itemOs.OsSerie);
                }
                #endregion


                int contadorParalelos = 0;

                Console.WriteLine($"[04] - EnviarLaudos->BuscarLaudosConcatenarIntegrar_listaOs: encontrados: {listaOs.Count} registros");

                foreach (OsAgrupada itemOs in listaOs)
                {
                    String jobId = "";

                    Interlocked.Increment(ref contadorParalelos);

                    while (contadorParalelos > totalProcessosParalelos)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    Task.Run(async () =>
                        {
                            // The true flag is the difference from the synchronous single-OS path
                            // in EnviarExame, which passes false.
                            _ienviaLaudo.EnviarLaudosConcatenados(itemOs, minhaLista, urlReq, urlExame, logarDadosClickVita, ref contadorParalelos, true);
                        });

                    Thread.Sleep(100);
                    Constantes.WriteLineLog("LaudoService.IntegrarLaudo - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);
                }


            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("IntegrarLaudo.IntegrarLaudo - Erro ao carregar Distribuição de Laudos",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudo: " + ex.Message);
            }

        }
        #endregion

        #region matar processos
        /// <summary>
        /// First kills processes of the two configured names that have run longer than tempo
        /// minutes. Then it rereads the rows ready for concatenated sending and marks each OS group
        /// again. The counter loop that follows only paces through the groups.
        /// </summary>
        public void MatarProcessosAltoTempoProcessamento(int tempo, int totalProcessosParalelos)
        {
            Constantes.WriteLineLog("[05] - Matar processos com alto tempo de processamento integrando com clickvita");

            try
            {
                var name = Constantes.GERALAUDO();
                // Age is measured as DateTime.Now minus the process start time, both local.
                // Example: tempo = 30 kills a process started 31 minutes ago and leaves one
                // started 29 minutes ago.
                TimeSpan limite = TimeSpan.FromMinutes(tempo);

                // Obtém todos os processos com o nome especificado
                Process[] processos = Process.GetProcessesByName(name);

                foreach (Process processo in processos)
                {
                    // Each process has its own try, so a process that exits mid-check or whose
                    // StartTime cannot be read is logged and skipped, and the rest are still
                    // examined.
                    try
                    {
                        // Obtém o tempo de execução do processo
                        DateTime startTime = processo.StartTime;
                        TimeSpan tempoRodando = DateTime.Now - startTime;

                        // Verifica se o tempo de execução excedeu o limite
                        if (tempoRodando > limite)
                        {

                            Console.WriteLine($"Matando processo: {processo.ProcessName} (ID: {processo.Id}), Tempo: {tempoRodando}");

                            // Kill ends only that process, not any child processes it started.
                            processo.Kill(); // Mata o processo

                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Erro ao processar {processo.ProcessName}: {ex.Message}");
                    }
                }


                // The same limit and the same per-process handling apply to the second process
                // name.
                name = Constantes.GERALAUDOCONCATENAR();

                // Obtém todos os processos com o nome especificado
                processos = Process.GetProcessesByName(name);

                foreach (Process processo in processos)
                {
                    try
                    {
                        // Obtém o tempo de execução do processo
                        DateTime startTime = processo.StartTime;
                        TimeSpan tempoRodando = DateTime.Now - startTime;

                        // Verifica se o tempo de execução excedeu o limite
                        if (tempoRodando > limite)
                        {

                            Console.WriteLine($"Matando processo: {processo.ProcessName} (ID: {processo.Id}), Tempo: {tempoRodando}");

                            processo.Kill(); // Mata o processo
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Erro ao processar {processo.ProcessName}: {ex.Message}");
                    }
                }

                // The read comes after the kills, so rows whose process was just killed are
                // included when they still meet the query's conditions.
                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosConcatenarIntegrar();

                Console.WriteLine($"[05] - MPCATDP buscando dados: encontrados: {minhaLista.Count} registros");

                // Agrupando lista por numero e serie da os
                var listaAgrupadaOSSerieAscDesc = from lista in minhaLista
                                                  group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                                  select new
                                                  {
                                                      grupos.Key,
                                                      ListAsc = grupos.OrderBy(x => x.OsNum),
                                                      ListDesc = grupos.OrderBy(x => x.OsSerie),

                                                  };



                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                listaAgrupadaOSSerieAscDesc.ToList().ForEach(x => { listaOs.Add(new OsAgrupada { OsNum = x.Key.OsNum, OsSerie = x.Key.OsSerie }); });


                #region set all Os como processando
                // setando todos os registros encontrados como processando
                foreach (OsAgrupada itemOs in listaOs)
                {
                    // The status update is the only per-OS call in this method.
                    _ienviaLaudo.AtualizaStatusFilaConcatenadoEnvio(itemOs.OsNum, itemOs.OsSerie);
                }
                #endregion


                int contadorParalelos = 0;
                Console.WriteLine($"[05] - MPCATDP dados enconrtados: encontrados: {listaOs.Count} registros");

                foreach (OsAgrupada itemOs in listaOs)
                {


                    String jobId = "";
                    Interlocked.Increment(ref contadorParalelos);

                    // The task below lowers contadorParalelos, so the wait ends once it has run.
                    while (contadorParalelos > totalProcessosParalelos)
                    {

                        System.Threading.Thread.Sleep(1000);
                    }

                    // The task body is only the decrement. Each OS therefore costs one increment,
                    // at most one wait, a task and a 100 ms pause.
                    Task.Run(async () =>
                    {
                        Interlocked.Decrement(ref contadorParalelos);
                    });

                    Thread.Sleep(100);

                    Constantes.WriteLineLog("[05] - MPCATDP interaco com dados encontrados: - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);
                }

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("[05] - MPCATDP [ERRO] - Erro ao carregar Distribuição de Laudos",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudo: " + ex.Message);
            }

        }

        #endregion matar processos


        #region resetar fila Rcl

        /// <summary>
        /// Resets each row returned by BuscarLaudosResetarFilaRcl for the given minutes, one call
        /// per row. The first failure stops the loop and is rethrown, so rows after it are left
        /// untouched.
        /// </summary>
        public void ResetarFilaRcl(int tempoEmMinutos)
        {

            Constantes.WriteLineLog("LaudoService.ResetarFilaRcl");

            try
            {

                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosResetarFilaRcl(tempoEmMinutos);

                foreach (FilaEnvioClickvita item in minhaLista)
                {

                    String jobId = "";

                    // The argument order here is serie, number, item, while the IEnviaLaudo status
                    // calls take number first.
                    _insereLaudoNaFila.ResetFilaRclClickvita(item.OsSerie, item.OsNum, item.OsSmmNUm);

                    Constantes.WriteLineLog("LaudoService.ResetarFilaRcl - jobId: " + jobId + " os: " + item.OsNum + " serie: " + item.OsSerie + " smm:" + item.OsSmmNUm);
                }

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("LaudoService.ResetarFilaRcl: ",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("LaudoService.ResetarFilaRcl: " + ex.Message);
            }

        }

        #endregion


        #region resetar arquivos integração

        /// <summary>
        /// Same pattern as ResetarFilaRcl, using the integration-files query and reset call.
        /// </summary>
        public void ResetarArquivosIntegracao(int tempoEmMinutos)
        {

            Constantes.WriteLineLog("LaudoService.ResetarArquivosIntegracao");

            try
            {

                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosResetarArquivosIntegracao(tempoEmMinutos);

                foreach (FilaEnvioClickvita item in minhaLista)
                {

                    String jobId = "";

                    // Serie comes first here as well.
                    _insereLaudoNaFila.ResetArquivosIntegracaoClickvita(item.OsSerie, item.OsNum, item.OsSmmNUm);

                    Constantes.WriteLineLog("LaudoService.ResetarArquivosIntegracao - jobId: " + jobId + " os: " + item.OsNum + " serie: " + item.OsSerie + " smm:" + item.OsSmmNUm);
                }

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("LaudoService.ResetarArquivosIntegracao: ",
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("LaudoService.ResetarArquivosIntegracao: " + ex.Message);
            }

        }


        #endregion



        #region gerar laudos concatenados

        /// <summary>
        /// Builds concatenated reports. It rereads the pending rows, marks each one, then starts
        /// one background job per row. Which job runs, and how it is throttled, depends on
        /// ConcatenarLaudoGeralaudo.
        /// </summary>
        public void GerarLaudosConcatenados(int tempoParaProcessarMinutos, int totalProcessosParalelos)
        {

            Constantes.WriteLineLog("Gerar Laudos concatenados");

            try
            {

                if (DataAtualDiasBuscar > 0)
                {
                    datasExecucao = new List<DatasExecucao>();

                    DatasExecucao item;
                    item = new DatasExecucao();
                    item.Final = null;
                    item.Inicial = DateTime.Now.AddDays(DataAtualDiasBuscar * -1).Date.ToString("yyyy-MM-dd HH:mm:ss");
                    item.Quantidade = 0;
                    item.Nome = "";
                    datasExecucao.Add(item);

                    _ienviaLaudo.setdatasExecucao(datasExecucao);

                    _iprocessaLaudo.setdatasExecucao(datasExecucao);

                    Console.WriteLine($"[03] - GerarLaudosConcatenados: diasbuscar: {DataAtualDiasBuscar}, dtfiltro: {datasExecucao.FirstOrDefault().Inicial} - ConcatenarLaudoGeralaudo: {ConcatenarLaudoGeralaudo}");
                    UtilSmart.RegistrarLogWindows($"[03] - GerarLaudosConcatenados: diasbuscar: {DataAtualDiasBuscar}, dtfiltro: {datasExecucao.FirstOrDefault().Inicial} - ConcatenarLaudoGeralaudo: {ConcatenarLaudoGeralaudo}");

                }

                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosConcatenar();

                Console.WriteLine($"[03] - GerarLaudosConcatenados->BuscarLaudosConcatenar: encontrados: {minhaLista.Count} registros");
                UtilSmart.RegistrarLogWindows($"[03] - GerarLaudosConcatenados->BuscarLaudosConcatenar: encontrados: {minhaLista.Count} registros");


                #region set all Fila como processando
                // setando todos os registros encontrados como processando
                foreach (FilaEnvioClickvita itemOSG in minhaLista)
                {
                    // Marking takes only number and serie, so several rows of one OS each repeat
                    // the same OS-level update.
                    _ienviaLaudo.AtualizaStatusFilaConcatenado(itemOSG.OsNum, itemOSG.OsSerie);
                }
                #endregion

                var processCount = Process.GetProcessesByName(Constantes.GERALAUDOCONCATENAR()).Length;

                int contadorParalelos = 0;

                foreach (FilaEnvioClickvita itemOs in minhaLista)
                {
                    // The flag is checked on every iteration, so each row follows whichever path
                    // the field selects at that moment.
                    if (ConcatenarLaudoGeralaudo == "S")
                    {
                        String jobId = "";

                        Process[] processosGerador = Process.GetProcessesByName(Constantes.GERALAUDOCONCATENAR());

                        // This path throttles on running processes named by GERALAUDOCONCATENAR
                        // and has no pause between launches, unlike the one-second pause in
                        // GerarLaudo.
                        while (processosGerador.Length >= totalProcessosParalelos)
                        {
                            System.Threading.Thread.Sleep(1000);
                            processosGerador = Process.GetProcessesByName(Constantes.GERALAUDOCONCATENAR());
                        }

                        Task.Run(async () =>
                        {
                            _iprocessaLaudo.GeraLaudoIndividualQtdProcessosConcatenados(itemOs, totalProcessosParalelos, tempoParaProcessarMinutos);
                        });

                        Constantes.WriteLineLog("LaudoService.GerarLaudosConcatenados - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);

                        UtilSmart.RegistrarLogWindows($"LaudoService.GerarLaudosConcatenados - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);

                    }
                    else
                    {
                        // The counter path works like IntegrarLaudo. The wait ends only when a
                        // GeraLaudoIndividualConcatenadoJuntar call lowers the shared counter it
                        // receives by ref.
                        Interlocked.Increment(ref contadorParalelos);

                        while (contadorParalelos > totalProcessosParalelos)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }

                        Task.Run(async () =>
                        {
                            _iprocessaLaudo.GeraLaudoIndividualConcatenadoJuntar(itemOs, totalProcessosParalelos, tempoParaProcessarMinutos, ref contadorParalelos);
                        });

                    }
                }

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("IntegrarLaudo.GerarLaudosConcatenados - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception($"IntegrarLaudo.GerarLaudosConcatenados: {ex.Message}");
            }

        }

        #endregion


        #region integra laudo enviados alterados

        /// <summary>
        /// Rereads rows that were already sent and changed since dtcorte. Rows that
        /// ValidaRegistroAntesReenviar accepts are queued again one by one, and their sent record
        /// gets a job id. The addendum code is read once up front and used for every row.
        /// </summary>
        public void IntegrarLaudoEnviadosAlterados(string dtcorte)
        {
            string osSerie = "";
            string osNum = "";
            string osSmm = "";
            String codigoAdendo = "";
            // The OS fields and reg are set before each row is validated, so the error message
            // names the row being handled when it failed. Example: a failure on the third row
            // reports reg: 3.
            int reg = 0;
            Constantes.WriteLineLog("IntegrarLaudoEnviado com click vita");

            try
            {
                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosEnviadosAlterados(dtcorte);

                GetIniService getIni = new GetIniService(new ConexaoDB());
                // The addendum code is taken from the ini file first, and the ini table is queried
                // only when the file gives an empty value.
                codigoAdendo = getIni.ProfileString(@"c:\smart\smart.ini", "CONSULT", "SMK_ADENDO", "");

                if (codigoAdendo.Length == 0)
                {
                    String query = $"select ini_valor from ini where ini_ing_cod = 'CONSULT' and ini_cod = 'SMK_ADENDO'";
                    DataRow dr = _ienviaLaudo.execConsulta(query);
                    if (dr != null)
                    {
                        codigoAdendo = dr["ini_valor"].ToString().Trim();
                    }
                    else
                    {
                        codigoAdendo = "";
                    }
                }


                foreach (FilaEnvioClickvita item in minhaLista)
                {
                    osSerie = item.OsSerie;
                    osNum = item.OsNum;
                    osSmm = item.OsSmmNUm;

                    reg++;

                    // Only rows for which the validation returns true are queued again. Rows that
                    // return false are left as they are.
                    if (ValidaRegistroAntesReenviar(item, codigoAdendo))
                    {
                        String jobId = "";

                        _insereLaudoNaFila.InserirNaFilaIndividual(item);

                        _ienviaLaudo.AtualizaJobIdEnviados(item.Id, jobId);

                        Constantes.WriteLineLog("LaudoService.IntegrarLaudoEnviadosAlterados - jobId: " + jobId + " os: " + item.OsNum + " serie: " + item.OsSerie + " smm_num:" + item.OsSmmNUm + " id:" + item.Id);
                    }



                }


            }
            catch (Exception ex)
            {
                string info = " OS: " + osNum + " Serie:" + osSerie + " SMM: " + osSmm + " cod adendo:" + codigoAdendo + " reg: " + reg.ToString() + ". ";
                Constantes.LogArquivoLocal("IntegrarLaudo.IntegrarLaudoEnviadosAlterados - Erro ao carregar Distribuição de Laudos" + info,
                    ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);

                throw new Exception("IntegrarLaudo.IntegrarLaudoEnviadosAlterados: " + info + ex.Message);
            }
        }


        #endregion

        /// <summary>
        /// Returns true when a sent row should be sent again. All lookups run up front, then the
        /// checks run in order: addendum date changed, return number changed, release date changed,
        /// financial pending note now clear, diligence pending note with an open status. The first
        /// check that matches returns true.
        /// </summary>
        public bool ValidaRegistroAntesReenviar(FilaEnvioClickvita item, String smkCodAdendo)
        {
            // A null row from this lookup makes the column reads below throw, and the exception
            // reaches the caller's catch.
            DataRow itemRcl = _ienviaLaudo.GetMedicosEBase64Exame(item.OsSerie, item.OsNum, item.OsSmmNUm);

            #region verifica convenio/plano x convenio/plano rcl

            //dados plano
            var osm_cnv = itemRcl["osm_cnv"].ToString().Trim();
            var osm_pln_cod = itemRcl["osm_pln_cod"].ToString().Trim();

            // The plan row is looked up from the plan and convenio codes of the OS and feeds both
            // financial checks below.
            DataRow drCnvPlanoClickvita = _ienviaLaudo.getDrCnvPlano(osm_pln_cod, osm_cnv);
            #endregion verifica convenio x convenio rcl

            #region verifica pendencia financeira
            //existe titulos da os em aberto
            bool status_pend = _ienviaLaudo.GetPendenciaFinanceiraOS(item.OsSerie, item.OsNum, drCnvPlanoClickvita);

            //existe planos itens da os ou do item em aberto            
            bool statusPlanoItem = _ienviaLaudo.getPendenciaFinanceiraItensOsItem(drCnvPlanoClickvita, item);
            #endregion verifica pendencia financeira

            #region verifica status diligenciamento atual vs périodo
            var statusDiligenciamento = "";
            var situacaoLaudo = "";
            // The inputs are trimmed here. Both status values come back through the out parameters
            // and are compared exactly below.
            _ienviaLaudo.GetDiligenciamento((item.OsSerie).Trim(), (item.OsNum).Trim(), (item.OsSmmNUm).Trim(), out statusDiligenciamento, out situacaoLaudo);
            #endregion


            #region verifica existencia de adendo

            // With an empty addendum code the whole addendum check is skipped.
            if (smkCodAdendo.Length > 0)
            {
                try
                {
                    String sql = "SELECT MAX(a.rcl_dthr) dtAdendo FROM rcl a, rcl b " +
                        "WHERE(a.rcl_pac = " + item.pac_cod + ") " +
                        "AND (a.rcl_tpcod = 'S') " +
                        "AND (a.rcl_cod ='" + EscaparSql(smkCodAdendo) + "' ) " +
                        "AND (a.rcl_p_osm_serie = b.rcl_osm_serie) AND (a.rcl_p_osm = b.rcl_osm) AND (a.rcl_p_smm = b.rcl_smm) " +
                        "AND (a.rcl_stat in ('X', 'L', 'I', 'E')) " +
                        "AND (b.rcl_pac = " + item.pac_cod + ") " +
                        "AND (b.rcl_tpcod = 'S') " +
                        "AND (b.rcl_cod = '" + EscaparSql(item.RclCod) + "') " +
                        "AND (b.rcl_dthr = '" + DateTime.Parse(itemRcl["rcl_dthr"].ToString()).ToString("MM/dd/yyyy HH:mm:ss") + "')";

                    DataRow dr = _ienviaLaudo.execConsulta(sql);

                    if (dr != null)
                    {

                        // Both times are turned into text in one format, and an empty value
                        // becomes DateTime.MinValue's text. Example: both empty gives equal
                        // strings, so there is no resend from this check.
                        String dataAdendoRcl = itemRcl["rcl_dthr_adendo"].ToString().Length > 0 ? DateTime.Parse(itemRcl["rcl_dthr_adendo"].ToString()).ToString("MM/dd/yyyy HH:mm:ss") : DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");
                        String dataAdendo = dr["dtAdendo"].ToString().Length > 0 ? DateTime.Parse(dr["dtAdendo"].ToString()).ToString("MM/dd/yyyy HH:mm:ss") : DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");

                        // The fixed literal checked here is rewritten to DateTime.MinValue's text,
                        // so it and an empty value compare equal.
                        if (dataAdendoRcl.Equals("01/01/1900 00:00:00"))
                        {
                            dataAdendoRcl = DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");
                        }

                        if (dataAdendo.Equals("01/01/1900 00:00:00"))
                        {
                            dataAdendo = DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");
                        }

                        //comparar para ver se uma mudou e a outra não
                        if (!dataAdendoRcl.Equals(dataAdendo))
                        {
                            //retornar registro pra resetar fila para o reloop
                            return true;

                        }

                    }
                }
                catch (Exception ex)
                {

                }

            }

            #endregion verifica existencia de adendo


            #region verifica retorno

            // Compared as text: the current value's ToString against the value stored on the row
            // when it was sent.
            if (!itemRcl["rcl_ret_num"].ToString().Equals(item.rcl_ret_num))
            {
                return true;
            }

            #endregion verifica retorno

            #region verifica rcl_dthr_lib

            try
            {
                // Both sides are formatted to whole seconds before comparing, and only the first
                // 19 characters of the current value are parsed. A shorter value or a parse
                // failure is swallowed, which skips this check.
                if (!DateTime.Parse(itemRcl["rcl_dthr_lib"].ToString().Substring(0, 19)).ToString("MM/dd/yyyy HH:mm:ss").Equals(DateTime.Parse(item.rcl_dthr_lib.ToString()).ToString("MM/dd/yyyy HH:mm:ss")))
                {

                    return true;
                }
            }
            catch (Exception ex)
            {

            }

            #endregion verifica rcl_dthr_lib

            #region verifica pendencia financeira

            // The financial rule applies only when the row's obs contains the pending-financial
            // marker. It returns true only when both lookups returned false.
            if (item.obs.Contains(Constantes.PENDENCIA_FINANCEIRA()))
            {
                if ((!status_pend) && (!statusPlanoItem))
                {
                    //retorna registro para verificar novamente, pois esse pac ainda não foi liberado                    
                    return true;
                }
            }

            #endregion verifica pendencia financeira

            #region verifica pendencia diligenciamento

            if (item.obs.Contains(Constantes.PENDENCIA_DILIGENCIAMENTO()))
            {
                // A diligence pending note causes a resend unless the status is C or E, or the
                // report situation is B.
                if (!statusDiligenciamento.Equals("C") &&
                    !statusDiligenciamento.Equals("E") && !situacaoLaudo.Equals("B"))
                {
                    //retorna registro para verificar novamente, pois esse pac ainda não foi liberado                    
                    return true;
                }
            }

            #endregion verifica pendencia diligenciamento



            // None of the checks found a change, so the row is not queued again.
            return false;
        }

        #region Inicializa

        /// <summary>
        /// Passes straight through to IInsereLaudoNaFila.
        /// </summary>
        public void Inicializa()
        {
            _insereLaudoNaFila.Inicializa();
        }

        #endregion

        #region Verifica processamento

        /// <summary>
        /// Returns whatever status text IInsereLaudoNaFila reports.
        /// </summary>
        public string consultaProcessamento()
        {
            return _insereLaudoNaFila.consultaProcessamento();
        }

        public void AtualizaStatusProcessamento(String status)
        {
            _insereLaudoNaFila.AtualizaStatusProcessamento(status);

        }
        #endregion

        /// <summary>
        /// Resets stalled laudos in two passes with the same minutes, process-id based first. The
        /// parallel count argument is not passed on.
        /// </summary>
        public void AjustarProcessos(int tempoMinutos, int quantidaProcessosParalelos)
        {

            _ienviaLaudo.ResetarStatusLaudosComTempoAltoProcessamentoProcessId(tempoMinutos);
            _ienviaLaudo.ResetarStatusLaudosComTempoAltoProcessamento(tempoMinutos);

        }







        #region AtualizaDataUtimaExecucaoStatusIntClickVita


        // Atualiza última data que a rotina foi executada, para sempre buscar a partir dessa
        // ultima data os exames que não foram integrado com a clickvita
        public void AtualizaDataUtimaExecucaoStatus()
        {

            // Both dates are yyyy-MM-dd strings, so equal text means the same day.
            var dataAtual = DateTime.Now.ToString("yyyy-MM-dd");

            var dataUltimaExecucao = BuscaUltimaDataExecStatusExame();
            Constantes.WriteLineLog("Atualiza data da ultima execucao de status: " + dataUltimaExecucao);

            // Verificar se o dia atual é diferente da ultima data de atualizacao status, para atualizar com a data atual.
            if (dataUltimaExecucao != dataAtual)
            {
                // Only a stored date before today advances. A date equal to today or in the future
                // stays as it is.
                if (DiasEntreDatas(dataUltimaExecucao, dataAtual) > 0)
                {
                    // The date moves by one day, not to today. Example: stored two days back
                    // becomes one day back, and the next run brings it to today.
                    DateTime proximaData = new DateTime(Convert.ToDateTime(dataUltimaExecucao).Year, Convert.ToDateTime(dataUltimaExecucao).Month, Convert.ToDateTime(dataUltimaExecucao).Day);

                    proximaData = proximaData.AddDays(1);

                    // It is written as dd/MM/yyyy because BuscaUltimaDataExecStatusExame slices
                    // that exact layout.
                    AddOrUpdateAppSettings("UltimaDataExecucaoStatusIntClickVita", proximaData.ToString("dd/MM/yyyy"));
                }
            }

        }


        // Função que realiza a busca da última data de execução da função "AtualizaStatusExame"
        public string BuscaUltimaDataExecStatusExame()
        {
            // The file is read fresh on every call, so a value written by AddOrUpdateAppSettings
            // during this run is seen next time.
            var builder = new ConfigurationBuilder().AddJsonFile($"appsettings.json");
            var config = builder.Build();
            var dataUltimaExecucao = config.GetValue<string>("UltimaDataExecucaoStatusIntClickVita");
            // The stored dd/MM/yyyy value is rearranged by position: characters 6-9 give the year,
            // 3-4 the month and 0-1 the day. A missing key or a value shorter than 10 characters
            // throws here.
            dataUltimaExecucao = dataUltimaExecucao.Substring(6, 4) + "-" + dataUltimaExecucao.Substring(3, 2) + "-" + dataUltimaExecucao.Substring(0, 2);
            return dataUltimaExecucao;

        }

        #endregion AtualizaDataUtimaExecucaoStatusIntClickVita



        #region funcoes auxiliares
        // Função que realiza a contagem dos dias entre duas datas
        public static int DiasEntreDatas(string dataInicial, string dataFinal)
        {
            // Both strings are parsed with the current culture. ts.Days counts whole days and
            // truncates, so 36 hours gives 1, and an end before the start gives a negative number.
            TimeSpan ts = Convert.ToDateTime(dataFinal) - Convert.ToDateTime(dataInicial);
            int dias = ts.Days;
            return dias;

        }

        /// <summary>
        /// Adding or updating an appsetting value  
        /// </summary>
        public static void AddOrUpdateAppSettings(string key, string value)
        {
            Constantes.WriteLineLog("Altera valor da chave do appsettings.");
            try
            {
                // The file path is built from the application base directory.
                var filePath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                string json = File.ReadAllText(filePath);
                // The whole file is loaded as a JObject, so other keys and nesting are kept when
                // it is written back.
                dynamic jsonObj = JsonConvert.DeserializeObject<JObject>(json);

                // An existing key is overwritten and a missing top-level key is added, with the
                // value stored as a string.
                jsonObj[key] = value;
                string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
                // The whole file is rewritten with indentation, which replaces any original
                // formatting.
                File.WriteAllText(filePath, output);
            }
            catch (Exception)
            {
                // Failures are only printed, so the caller cannot tell the date was not saved. In
                // that case the next AtualizaStatusExame run repeats the same day.
                Console.WriteLine("Error writing app settings");
            }
        }

        /// <summary>
        /// Doubles each single quote for use inside a SQL string literal, so a'b becomes a''b. Null
        /// stays null.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return valor?.Replace("'", "''");
        }
        #endregion


        #region verificarNumeroRegistrosFilas
        /// <summary>
        /// Counts rows in arquivos_integracao_clickvita that are not FINALIZADO and whose linked
        /// RCL release time is at or after dtCorte. Each call appends a timestamp@count line to a
        /// text file in the base directory.
        /// </summary>
        public int ObterRegistrosFilaProcessar(String dtCorte)
        {
            try
            {
                // Obtém o diretório base da aplicação
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // Define o caminho do arquivo dentro do diretório base
                string nomeArquivo = Path.Combine(baseDirectory, "log_quantidade_registros.txt");

                // dtCorte is inserted as a quoted literal, so its text must be in a form the
                // database accepts for a comparison with RCL_DTHR_LIB.
                string comando = "select COUNT(*) total from arquivos_integracao_clickvita fl INNER JOIN RCL ON rcl.RCL_OSM_SERIE = fl.OS_SERIE AND rcl.RCL_OSM = fl.OS_NUM AND rcl.RCL_SMM = fl.OS_SMM_NUM  WHERE rcl.RCL_DTHR_LIB >= '"+EscaparSql(dtCorte)+"' and status <> 'FINALIZADO'";
                DataRow dr = _ienviaLaudo.execConsulta(comando);
                if (dr != null)
                {
                    var quant = int.Parse(dr["total"].ToString());
                    var dataHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // The file is opened in append mode, so the log keeps growing across calls.
                    using (StreamWriter writer = new StreamWriter(nomeArquivo, true))
                    {
                        writer.WriteLine($"{dataHora}@{quant}");
                    }
                    Console.WriteLine("Texto adicionado com sucesso!");

                    return quant;
                }
                else
                {
                    var dataHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    using (StreamWriter writer = new StreamWriter(nomeArquivo, true))
                    {
                        writer.WriteLine($"{dataHora}@{0}");
                    }
                    Console.WriteLine("Texto adicionado com sucesso!");

                    return 0;
                }
 
            }
            catch (Exception ex)
            {
                // Any failure, in the query or the file write, returns 0. A 0 can therefore mean
                // either an empty queue or an error.
                return 0;
            }
        }

        #endregion verificarNumeroRegistrosFilas

        #region adiciona fila host

        /// <summary>
        /// Adds the hostname with its tipo only when no row for that hostname exists yet. Errors
        /// are swallowed.
        /// </summary>
        public void AdicionarFilaHost(String hostname, String tipo)
        {
            try
            {
                // The insert selects from cfg, so it adds one row for each cfg row, but only while
                // the count check finds no row for this hostname.
                String comando = "insert into arq_host_int (hostname, tipo) " +
                    "select '" + EscaparSql(hostname) + "', '" + EscaparSql(tipo) + "' " +
                    "from cfg where (select count(*) from arq_host_int where hostname = '" + EscaparSql(hostname) + "') = 0 ";

                _ienviaLaudo.execComando(comando);
            }
            catch (Exception)
            {

            }
        }

        #endregion adiciona fila host

        #region remove fila arquivos integracao

        /// <summary>
        /// Deletes every row for that hostname. Errors are swallowed.
        /// </summary>
        public void RemoverFilaHost(String hostname)
        {
            try
            {
                String comando = "delete from arq_host_int where hostname = '" + EscaparSql(hostname) + "'";

                _ienviaLaudo.execComando(comando);
            }
            catch (Exception)
            {

            }
        }

        #endregion remove fila arquivos integracao

        #region remove fila arquivos reset por host

        /// <summary>
        /// Same as RemoverFilaHost, but on the reset table arq_rein_int.
        /// </summary>
        public void RemoverFilaResetPorHost(String hostname)
        {
            try
            {
                String comando = "delete from arq_rein_int where hostname = '" + EscaparSql(hostname) + "'";

                _ienviaLaudo.execComando(comando);
            }
            catch (Exception)
            {

            }
        }

        #endregion remove fila arquivos ret por host

        #region remove fila arquivos ret

        /// <summary>
        /// Empties the whole reset table for every host.
        /// </summary>
        public void RemoverFilaReset()
        {
            try
            {
                String comando = "delete from arq_rein_int";

                _ienviaLaudo.execComando(comando);
            }
            catch (Exception)
            {

            }
        }

        #endregion remove fila arquivos ret


        #region adiciona fila host

        /// <summary>
        /// Same guarded insert as AdicionarFilaHost, aimed at the reset table.
        /// </summary>
        public void AdicionarFilaReset(String hostname, String tipo)
        {
            try
            {
                String comando = "insert into arq_rein_int (hostname, tipo) " +
                    "select '" + EscaparSql(hostname) + "', '" + EscaparSql(tipo) + "' " +
                    "from cfg where (select count(*) from arq_rein_int where hostname = '" + EscaparSql(hostname) + "') = 0 ";

                _ienviaLaudo.execComando(comando);
            }
            catch (Exception)
            {

            }
        }

        #endregion adiciona fila

        #region verificarNumeroRegistrosFilasReset
        /// <summary>
        /// Counts every row of the reset table and appends the bare count to a text file. A null
        /// result or any failure returns 0.
        /// </summary>
        public int ObterRegistrosFilaReset()
        {
            try
            {
                // Obtém o diretório base da aplicação
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // Define o caminho do arquivo dentro do diretório base
                string nomeArquivo = Path.Combine(baseDirectory, "log_quantidade_registros_filareset.txt");

                string comando = "select COUNT(*) total from arq_rein_int";


                DataRow dr = _ienviaLaudo.execConsulta(comando);
                if (dr != null)
                {
                    var quant = int.Parse(dr["total"].ToString());

                    // Unlike ObterRegistrosFilaProcessar, this line has no timestamp.
                    using (StreamWriter writer = new StreamWriter(nomeArquivo, true))
                    {
                        writer.WriteLine($"{quant}");
                    }
                    Console.WriteLine("Texto adicionado com sucesso!");

                    return quant;
                }
                else
                {

                    using (StreamWriter writer = new StreamWriter(nomeArquivo, true))
                    {
                        writer.WriteLine($"{0}");
                    }

                    return 0;
                }

            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        #endregion verificarNumeroRegistrosFilasReset

        #region verificarNumeroRegistrosFilasHost
        /// <summary>
        /// Same as ObterRegistrosFilaReset, but for arq_host_int and a separate file.
        /// </summary>
        public int ObterRegistrosFilaHost()
        {
            try
            {
                // Obtém o diretório base da aplicação
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // Define o caminho do arquivo dentro do diretório base
                string nomeArquivo = Path.Combine(baseDirectory, "log_quantidade_registros_filahost.txt");

                string comando = "select COUNT(*) total from arq_host_int";


                DataRow dr = _ienviaLaudo.execConsulta(comando);
                if (dr != null)
                {
                    var quant = int.Parse(dr["total"].ToString());

                    using (StreamWriter writer = new StreamWriter(nomeArquivo, true))
                    {
                        writer.WriteLine($"{quant}");
                    }
                    Console.WriteLine("Texto adicionado com sucesso!");

                    return quant;
                }
                else
                {

                    using (StreamWriter writer = new StreamWriter(nomeArquivo, true))
                    {
                        writer.WriteLine($"{0}");
                    }

                    return 0;
                }

            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        #endregion verificarNumeroRegistrosFilaHost

        #region verifica se o registro existe

        /// <summary>
        /// Returns "OK" only when the count query succeeds and finds no row. A null row or an
        /// exception leaves "NOK". The result is also appended to a text file.
        /// </summary>
        public String ObterRegistrosOkFilaHost()

        {
            var retorno = "NOK";
            try
            {
                // Obtém o diretório base da aplicação
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // Define o caminho do arquivo dentro do diretório base
                string nomeArquivo = Path.Combine(baseDirectory, "log_registros_filareset_ok.txt");

                // The table read here is the reset table arq_rein_int, as in
                // ObterRegistrosFilaReset.
                string comando = "select COUNT(*) total from arq_rein_int";


                DataRow dr = _ienviaLaudo.execConsulta(comando);
                if (dr != null)
                {
                    var quant = int.Parse(dr["total"].ToString());
                    // A count above zero keeps the starting "NOK".
                    if (quant == 0)
                    {
                        retorno = "OK";
                    }
                }

                using (StreamWriter writer = new StreamWriter(nomeArquivo, true))
                {
                    writer.WriteLine($"{retorno}");
                }
                Console.WriteLine("Texto adicionado com sucesso!");

                return retorno;
            }
            catch (Exception ex)
            {
                // When the count was 0 but the file write then fails, the value already set, "OK",
                // is returned.
                return retorno;
            }
        }



        #endregion verifica se o registro existe

        #region adiciona registro de Ok
        /// <summary>
        /// Marks a hostname as done in the reset table. Errors are swallowed.
        /// </summary>
        public void AdicionarRegistroOkFilaReset(String hostname)
        {
            try
            {
                // The update runs only while that hostname has no OK row. It then sets tipo to OK
                // on every row of that hostname, and a second call changes nothing.
                String comando = "update arq_rein_int set tipo = 'OK' " +
                    "where hostname = '" + EscaparSql(hostname) + "' and (select count(*) from arq_rein_int where hostname = '" + EscaparSql(hostname) + "' and tipo = 'OK') = 0";

                _ienviaLaudo.execComando(comando);
            }
            catch (Exception)
            {

            }
        }

        #endregion

    }
}
