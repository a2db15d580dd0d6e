/*
 * Drives a batch pipeline over service orders and their exam items. It fills a work queue, loads
 * pending rows, and hands each row, or each order grouped by series and number, to the processing
 * and sending services. That work is enqueued as a Hangfire background job when
 * Constantes.ATIVARHANGFIRE is "S" and run inline otherwise. Most entry points share one shape:
 * dtViaIni picks a fetch with or without a date window, rows or orders are marked, work is
 * dispatched, and the job id is recorded (empty when run inline). Status refresh keeps a last-run
 * day in appsettings.json that advances by one day after each successful run.
 */
using Hangfire;
using Microsoft.AspNetCore.Builder.Extensions;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.servico;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using static Resultado.TELBELOR.servico.GetIniService;

namespace Resultado.Api.Service
{
    /// <summary>
    /// Holds no state of its own beyond the three injected collaborators, so every entry point
    /// reloads its rows from those services on each call.
    /// </summary>
    public class LaudoService
    {
        /// <summary>
        /// Used for generating reports (individual and concatenated), for the initial pending-row
        /// fetch and for writing the job id after generation.
        /// </summary>
        private readonly IProcessaLaudo _iprocessaLaudo;
        /// <summary>
        /// Used for most queries and status updates: fetching rows to send, marking queue status,
        /// recording job ids, running ad hoc SQL in execConsulta and the lookups that
        /// ValidaRegistroAntesReenviar needs.
        /// </summary>
        private readonly IEnviaLaudo _ienviaLaudo;
        /// <summary>
        /// Used to fill the queue, to reset stuck queue and integration-file rows, and for the
        /// Inicializa and processing-status pass-throughs.
        /// </summary>
        private readonly IInsereLaudoNaFila _insereLaudoNaFila;

        public LaudoService(IProcessaLaudo processaLaudo,
                            IEnviaLaudo ienviaLaudo,
                            IInsereLaudoNaFila insereLaudoNaFila)
        {
            _iprocessaLaudo = processaLaudo;
            _ienviaLaudo = ienviaLaudo;
            _insereLaudoNaFila = insereLaudoNaFila;
        }

        /// <summary>
        /// Runs in three guarded stages, in order: fill the queue for the cut-off window, load the
        /// rows to generate, then dispatch one generation per row. Each stage logs locally and
        /// rethrows a new exception with only the stage prefix and message, so a failing stage
        /// stops the later ones. If the loop fails partway, the rows before the failure are already
        /// dispatched and have their job id written, and the rows after it are not touched.
        /// </summary>
        public void GerarLaudo(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos
                               , int tempoParaProcessarMinutos, string retroativo, string dtViaIni, string logarCommandline)
        {
            Constantes.WriteLineLog("GerarLaudo gerar pendentes");
            try
            {
                // The queue must be filled before the fetch below, because the fetch reads the
                // rows this call inserts.
                _insereLaudoNaFila.InserirNaFila(dataCorteIni, dataCorteFin, retroativo);
            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("GerarLaudo.InserirNaFila - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("GerarLaudo.InserirNaFila: " + ex.Message);
            }


            List<FilaRCLClickvita> listaRCLS = new List<FilaRCLClickvita>();
            try
            {
                // "S" loads every pending row regardless of dates. Any other value is passed on
                // along with the cut-off window, so the fetch filters by those dates.
                if (dtViaIni.Equals("S"))
                {
                    listaRCLS = _iprocessaLaudo.BuscarRCLS();
                }
                else
                {
                    listaRCLS = _iprocessaLaudo.BuscarRCLSDt(dataCorteIni, dataCorteFin, dtViaIni);
                }
            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("GerarLaudo.BuscarRCLS - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("LaudoService.BuscarRCLS: " + ex.Message);
            }

            try
            {
                Constantes.WriteLineLog("LaudoService.GeraLaudo possui: " + listaRCLS.Count().ToString() + " para serem processados.");

                foreach (FilaRCLClickvita item in listaRCLS)
                {
                    string jobId = "";

                    // With Hangfire on, Enqueue returns at once with the job id, and the row
                    // object and both limits are serialized into the job. With it off, generation
                    // runs here synchronously and jobId stays "".
                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        jobId = BackgroundJob.Enqueue(() => _iprocessaLaudo.GeraLaudoIndividualQtdProcessos(item, totalProcessosParalelos, tempoParaProcessarMinutos));
                    }
                    else
                    {
                        _iprocessaLaudo.GeraLaudoIndividualQtdProcessos(item, totalProcessosParalelos, tempoParaProcessarMinutos);
                    }
                    // Runs after the enqueue or after the inline run has finished, so with
                    // Hangfire off the row gets an empty job id only once its generation is done.
                    _iprocessaLaudo.AtualizaJobId(item, jobId);

                    Constantes.WriteLineLog("LaudoService.GeraLaudo base64 do laudo - jobId: " + jobId + " os: " + item.OsNum + " serie: " + item.OsSerie + " item: " + item.OsSmmNUm);

                    // Pauses one second per row, so a batch of 30 rows takes at least 30 seconds
                    // to dispatch even when every job is enqueued.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("LaudoService.GeraLaudo - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("LaudoService.GeraLaudo: " + ex.Message);
            }

        }

        /// <summary>
        /// Refreshes exam status for one day window that is read from appsettings.json. For each
        /// order found, it writes integration files, builds reports without PDF and sends the exam.
        /// The stored day moves forward only after every order has been handled without an
        /// exception.
        /// </summary>
        public void AtualizaStatusExame(string dataCorteIni, int totalProcessosParalelos
                                        , int tempoParaProcessarMinutos, string retroativo, string urlReq, string urlExame
                                        , string logarDadosClickVita)
        {
            //Buscar lista agrupada
            LogService logService = new LogService();

            // Returns the stored last-run day as yyyy-MM-dd. It is the end of the window in both
            // branches below.
            string dataCorteFin = BuscaUltimaDataExecStatusExame();
            // When retroativo is "S", the window runs from the start of the caller's dataCorteIni
            // to the end of the stored day. Otherwise the caller's start is ignored and the window
            // is the stored day from 00:00:00 to 23:59:59.
            if (retroativo == "S")
            {
                dataCorteIni = dataCorteIni + " 00:00:00";
                dataCorteFin = dataCorteFin + " 23:59:59";
            }
            else
            {
                dataCorteIni = dataCorteFin + " 00:00:00";
                dataCorteFin = dataCorteFin + " 23:59:59";
            }

            try
            {
                Constantes.WriteLineLog("Atualiza status dos exames recuperando os que tiveram status alterados. DtIni: " + dataCorteIni + " DtFim: " + dataCorteFin);

                var minhaLista = _ienviaLaudo.BuscaExamesNaoIntegrados(dataCorteIni, dataCorteFin);

                // Groups rows by series and number, so every service order appears once however
                // many exam rows it has. The group key and the status of the order's first row
                // build listaOs.
                var listaAgrupada = from lista in minhaLista
                                     group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                     select new
                                     {
                                         key = grupos.Key,
                                         rcl_dthr_envio = grupos.OrderBy(x => x.OsNum),
                                         rcl_dthr_envio_conc = grupos.OrderBy(x => x.OsSerie)
                                     };



                //montar lista
                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                // ToList runs the deferred grouping here. Within a group every row shares OsNum,
                // and OrderBy is stable, so First() is the row that came first from the query:
                // rows arriving with statuses A then B give RclStat A.
                listaAgrupada.ToList().ForEach(x => listaOs.Add(

                    new OsAgrupada()
                    {
                        OsNum = x.key.OsNum,
                        OsSerie = x.key.OsSerie,
                        RclStat = x.rcl_dthr_envio.First().status
                    }));
                Constantes.WriteLineLog("Atualiza status dos exames " + listaOs.Count().ToString() + "recuperados.");

                int qtdOS = listaOs.Count();
                // Each order goes through three calls in this order: integration files, then
                // reports without PDF, then EnviarExame for that one order. Each call is given the
                // full ungrouped row list rather than only that order's rows.
                foreach (OsAgrupada itemOs in listaOs)
                {
                    _ienviaLaudo.InsereArquivosIntegracaoClickVita(itemOs, minhaLista);

                    string jobId = "";
                    _ienviaLaudo.MontaLaudosSemPDF(itemOs //--itemOs
                        ,
                                                   minhaLista //--minhaLista
                                                  , urlReq //--urlReq
                                                  , urlExame //--urlExame
                                                  , tempoParaProcessarMinutos //--tempoParaProcessarMinutos
                                                  , totalProcessosParalelos); //--totalProcessosParalelos


                    Constantes.WriteLineLog("Atualiza status dos exames - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);

                    // Sends straight away for this order, synchronously, instead of waiting for
                    // the batched EnviarLaudos run.
                    EnviarExame(urlReq, urlExame, logarDadosClickVita, itemOs.OsSerie, itemOs.OsNum);
                }



                Constantes.WriteLineLog("LaudoService.AtualizaStatusExame - EnviaExame");

                // Reached only when no order threw. A failed run leaves the stored day unchanged,
                // so the next run uses the same window again.
                AtualizaDataUtimaExecucaoStatus();
            }
            catch (Exception ex)
            {
                logService.LogArquivoLocal("GerarLaudo.InserirNaFila - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("GerarLaudo.InserirNaFila: " + ex.Message);
            }

        }

        /// <summary>
        /// Sends one order synchronously. It loads the whole concatenated-to-integrate list and
        /// keeps only the rows for the given series and number, so the grouping yields at most one
        /// order and an empty filter sends nothing.
        /// </summary>
        public void EnviarExame(string urlReq, string urlExame, string logarDadosClickVita, string osm_serie, string osm_num)
        {

            LogService logService = new LogService();

            Constantes.WriteLineLog("Enviar Exame integrando com clickvita");


            try
            {

                var minhaListaCabecalho = _ienviaLaudo.BuscarLaudosConcatenarIntegrar();

                // The filter compares series and number with ==, so the values must match exactly,
                // including any padding.
                var minhaLista = minhaListaCabecalho.Where(x => x.OsSerie == osm_serie && x.OsNum == osm_num).ToList();


                var listaAgrupada = from lista in minhaLista
                                     group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                     select new
                                     {
                                         key = grupos.Key,
                                         rcl_dthr_envio = grupos.OrderBy(x => x.OsNum),
                                         rcl_dthr_envio_conc = grupos.OrderBy(x => x.OsSerie)
                                     };



                //montar lista
                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                listaAgrupada.ToList().ForEach(x => listaOs.Add(
                    new OsAgrupada()
                    {
                        OsNum = x.key.OsNum,
                        OsSerie = x.key.OsSerie
                    }));

                foreach (OsAgrupada item in listaOs)
                {
                    string jobId = "";

                    // Always runs inline, even when Hangfire is on. Its last argument is false,
                    // where the batched EnviarLaudos passes true.
                    _ienviaLaudo.EnviarLaudosConcatenados(item, minhaLista, urlReq, urlExame, logarDadosClickVita, false);

                    // jobId is never assigned in this method, so the order's job id is written as
                    // "".
                    _ienviaLaudo.AtualizaJobId(item.OsNum, item.OsSerie, jobId);

                    Constantes.WriteLineLog("Enviar Exame - jobId: " + jobId + " os: " + item.OsNum + " serie: " + item.OsSerie);

                    // Records the control status after the send has returned, using the filtered
                    // rows of this order.
                    _ienviaLaudo.InsereControleStatusClickvita(item, minhaLista);
                }

            }
            catch (Exception ex)
            {
                logService.LogArquivoLocal("IntegrarLaudo.IntegrarLaudo - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudo: " + ex.Message);
            }

        }


        /// <summary>
        /// Loads reports to send, optionally filtered by ignorar and a date window. It marks every
        /// loaded row in the queue, then dispatches one send per order (series plus number).
        /// </summary>
        public void IntegrarLaudo(string urlReq, string urlExame, string ignorar, int tempoParaProcessarMinutos, int totalProcessosParalelos, string dtViaIni, string dataCorteIni, string dataCorteFin)
        {

            Constantes.WriteLineLog("IntegrarLaudo integrando com click vita");
            List<FilaEnvioClickvita> minhaLista = new List<FilaEnvioClickvita>();
            try
            {
                if (dtViaIni.Equals("S"))
                {
                    minhaLista = _ienviaLaudo.BuscarLaudos(ignorar);
                }
                else
                {
                    minhaLista = _ienviaLaudo.BuscarLaudosDt(ignorar, dataCorteIni, dataCorteFin, dtViaIni);
                }



                var listaAgrupada = from lista in minhaLista
                                     group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                     select new
                                     {
                                         key = grupos.Key,
                                         rcl_dthr_envio = grupos.OrderBy(x => x.OsNum),
                                         rcl_dthr_envio_conc = grupos.OrderBy(x => x.OsSerie)
                                     };



                //montar lista
                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                listaAgrupada.ToList().ForEach(x => listaOs.Add(
                    new OsAgrupada()
                    {
                        OsNum = x.key.OsNum,
                        OsSerie = x.key.OsSerie
                    }));

                // Marks each exam row, not each order, before any send starts. An order with three
                // items therefore gets three status updates, all done before its send is enqueued
                // or run.
                foreach (var item in minhaLista)
                {
                    _ienviaLaudo.AtualizaStatusFila(item.OsNum, item.OsSerie, item.OsSmmNUm);
                }

                foreach (OsAgrupada itemOs in listaOs)
                {
                    string jobId = "";

                    // Each send gets the full minhaLista. With Hangfire on, the whole list is
                    // serialized into every job, so job size grows with the batch and not with the
                    // order.
                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        jobId = BackgroundJob.Enqueue(() => _ienviaLaudo.EnviarLaudos(itemOs, minhaLista, urlReq, urlExame, tempoParaProcessarMinutos, totalProcessosParalelos));
                    }
                    else
                    {
                        _ienviaLaudo.EnviarLaudos(itemOs, minhaLista, urlReq, urlExame, tempoParaProcessarMinutos, totalProcessosParalelos);
                    }

                    _ienviaLaudo.AtualizaJobId(itemOs.OsNum, itemOs.OsSerie, jobId);

                    Constantes.WriteLineLog("LaudoService.IntegrarLaudo - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);
                }

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("IntegrarLaudo.IntegrarLaudo - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudo: " + ex.Message);
            }

        }

        /// <summary>
        /// Works like IntegrarLaudo for concatenated reports, but it marks each grouped order once
        /// instead of each row, and passes true as the last argument of EnviarLaudosConcatenados.
        /// </summary>
        public void EnviarLaudos(string urlReq, string urlExame, string logarDadosClickVita, string dataCorteIni, string dataCorteFin, string dtViaIni)
        {
            Constantes.WriteLineLog("Enviar Laudos integrando com clickvita");
            List<FilaEnvioClickvita> minhaLista = new List<FilaEnvioClickvita>();
            try
            {
                if (dtViaIni.Equals("S"))
                {
                    minhaLista = _ienviaLaudo.BuscarLaudosConcatenarIntegrar();
                }
                else
                {
                    minhaLista = _ienviaLaudo.BuscarLaudosConcatenarIntegrarDt(dataCorteIni, dataCorteFin, dtViaIni);
                }

                var listaAgrupada = from lista in minhaLista
                                     group lista by new { lista.OsSerie, lista.OsNum } into grupos
                                     select new
                                     {
                                         key = grupos.Key,
                                         rcl_dthr_envio = grupos.OrderBy(x => x.OsNum),
                                         rcl_dthr_envio_conc = grupos.OrderBy(x => x.OsSerie)
                                     };



                //montar lista
                List<OsAgrupada> listaOs = new List<OsAgrupada>();
                listaAgrupada.ToList().ForEach(x => listaOs.Add(
                    new OsAgrupada()
                    {
                        OsNum = x.key.OsNum,
                        OsSerie = x.key.OsSerie
                    }));




                // All orders are marked before the first dispatch, so a failure in the send loop
                // leaves later orders marked but not dispatched.
                foreach (OsAgrupada itemOs in listaOs)
                {
                    _ienviaLaudo.AtualizaStatusFilaConcatenadoEnvio(itemOs.OsNum, itemOs.OsSerie);
                }

                foreach (OsAgrupada itemOs in listaOs)
                {
                    string jobId = "";
                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        jobId = BackgroundJob.Enqueue(() => _ienviaLaudo.EnviarLaudosConcatenados(itemOs, minhaLista, urlReq, urlExame, logarDadosClickVita, true));
                    }
                    else
                    {
                        _ienviaLaudo.EnviarLaudosConcatenados(itemOs, minhaLista, urlReq, urlExame, logarDadosClickVita, true);
                    }

                    _ienviaLaudo.AtualizaJobId(itemOs.OsNum, itemOs.OsSerie, jobId);

                    // Uses the IntegrarLaudo log prefix, so log lines from this method and from
                    // IntegrarLaudo carry the same label.
                    Constantes.WriteLineLog("LaudoService.IntegrarLaudo - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);
                }

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("IntegrarLaudo.IntegrarLaudo - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudo: " + ex.Message);
            }

        }

        /// <summary>
        /// Loads the queue rows that the row query selects for the given age in minutes and resets
        /// each one by series, number and item. The job id is only logged here and is not stored.
        /// </summary>
        public void ResetarFilaRcl(int tempoEmMinutos)
        {
            Constantes.WriteLineLog("LaudoService.ResetarFilaRcl");
            try
            {
                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosResetarFilaRcl(tempoEmMinutos);

                foreach (FilaEnvioClickvita itemOs in minhaLista)
                {
                    string jobId = "";

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        jobId = BackgroundJob.Enqueue(() => _insereLaudoNaFila.ResetFilaRclClickvita(itemOs.OsSerie, itemOs.OsNum, itemOs.OsSmmNUm));
                    }
                    else
                    {
                        _insereLaudoNaFila.ResetFilaRclClickvita(itemOs.OsSerie, itemOs.OsNum, itemOs.OsSmmNUm);
                    }

                    Constantes.WriteLineLog("LaudoService.ResetarFilaRcl - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie + " smm:" + itemOs.OsSmmNUm);
                }


            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("LaudoService.ResetarFilaRcl: ", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("LaudoService.ResetarFilaRcl: " + ex.Message);
            }

        }

        /// <summary>
        /// Mirrors ResetarFilaRcl, but resets the integration-file rows returned by the age query
        /// rather than the queue rows.
        /// </summary>
        public void ResetarArquivosIntegracao(int tempoEmMinutos)
        {
            Constantes.WriteLineLog("LaudoService.ResetarArquivosIntegracao");
            try
            {
                List<FilaEnvioClickvita> minhaLista = _ienviaLaudo.BuscarLaudosResetarArquivosIntegracao(tempoEmMinutos);

                foreach (FilaEnvioClickvita itemOs in minhaLista)
                {
                    string jobId = "";

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        jobId = BackgroundJob.Enqueue(() => _insereLaudoNaFila.ResetArquivosIntegracaoClickvita(itemOs.OsSerie, itemOs.OsNum, itemOs.OsSmmNUm));
                    }
                    else
                    {
                        _insereLaudoNaFila.ResetArquivosIntegracaoClickvita(itemOs.OsSerie, itemOs.OsNum, itemOs.OsSmmNUm);
                    }

                    Constantes.WriteLineLog("LaudoService.ResetarArquivosIntegracao - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie + " smm:" + itemOs.OsSmmNUm);
                }


            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("LaudoService.ResetarArquivosIntegracao: ", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("LaudoService.ResetarArquivosIntegracao: " + ex.Message);
            }

        }

        /// <summary>
        /// Generates concatenated reports once per row that is returned. Both loops walk the
        /// ungrouped list, so an order with several rows is marked and dispatched once per row.
        /// </summary>
        public void GerarLaudosConcatenados(int tempoParaProcessarMinutos, int totalProcessosParalelos, string dtViaIni, string dataCorteIni, string dataCorteFin)
        {
            Constantes.WriteLineLog("Gerar Laudos concatenados");
            try
            {
                List<FilaEnvioClickvita> minhaLista = new List<FilaEnvioClickvita>();
                if (dtViaIni.Equals("S"))
                {
                    minhaLista = _ienviaLaudo.BuscarLaudosConcatenar();

                }

                else
                {
                    minhaLista = _ienviaLaudo.BuscarLaudosConcatenarDt(dataCorteIni, dataCorteFin, dtViaIni);
                }

                // Every row is marked before any generation starts, so the first dispatch cannot
                // begin while later rows are still unmarked.
                foreach (FilaEnvioClickvita item in minhaLista)
                {
                    _ienviaLaudo.AtualizaStatusFilaConcatenado(item.OsNum, item.OsSerie);
                }

                foreach (FilaEnvioClickvita itemOs in minhaLista)
                {
                    string jobId = "";

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        jobId = BackgroundJob.Enqueue(() => _iprocessaLaudo.GeraLaudoIndividualQtdProcessosConcatenados(itemOs, totalProcessosParalelos, tempoParaProcessarMinutos));
                    }
                    else
                    {
                        _iprocessaLaudo.GeraLaudoIndividualQtdProcessosConcatenados(itemOs, totalProcessosParalelos, tempoParaProcessarMinutos);
                    }

                    // Writes to the concatenation-specific job id, through AtualizaJobIdConc, not
                    // the job id used by GerarLaudo.
                    _ienviaLaudo.AtualizaJobIdConc(itemOs.OsNum, itemOs.OsSerie, jobId);


                    Constantes.WriteLineLog("LaudoService.GerarLaudosConcatenados - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie);

                }

            }
            catch (Exception ex)
            {
                Constantes.LogArquivoLocal("IntegrarLaudo.GerarLaudosConcatenados - Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.GerarLaudosConcatenados: " + ex.Message);
            }

        }

        /// <summary>
        /// Re-queues already sent reports that ValidaRegistroAntesReenviar reports as changed. The
        /// adendo code is loaded once up front and is shared by every row's check.
        /// </summary>
        public void IntegrarLaudoEnviadosAlterados(string dtViaIni, string dataCorteIni, string dataCorteFin)
        {
            // These trackers are updated at the top of each iteration, so the catch message names
            // the row that failed. contador is its 1-based position, for example reg: 4 for the
            // fourth row.
            string os_num = "";
            string os_serie = "";
            string smm_num = "";
            string smk_cod_adendo = "";
            int contador = 0;
            Constantes.WriteLineLog("IntegrarLaudoEnviado com click vita");
            try
            {
                List<FilaEnvioClickvita> minhaLista = new List<FilaEnvioClickvita>();
                if (dtViaIni.Equals("S"))
                {
                    minhaLista = _ienviaLaudo.BuscarLaudosEnviadosAlterados();
                }
                else
                {
                    minhaLista = _ienviaLaudo.BuscarLaudosEnviadosAlteradosDt(dataCorteIni, dataCorteFin, dtViaIni);
                }

                GetIniService getIniService = new GetIniService(new ConexaoDB());
                // Reads SMK_ADENDO from the CONSULT section of the local ini file, with "" as the
                // default. Only an empty result triggers the fallback to the ini table.
                smk_cod_adendo = getIniService.ProfileString("c:\\smart\\smart.ini", "CONSULT", "SMK_ADENDO", "");
                if (smk_cod_adendo.Length == 0)
                {
                    var scriptRcl = "select ini_valor from ini where ini_ing_cod = 'CONSULT' and ini_cod = 'SMK_ADENDO'";
                    DataRow rowScriptRcl = _ienviaLaudo.execConsulta(scriptRcl);
                    if (rowScriptRcl != null)
                    {
                        // An empty value from either source leaves smk_cod_adendo as "", which
                        // makes ValidaRegistroAntesReenviar skip its adendo rule.
                        smk_cod_adendo = rowScriptRcl["ini_valor"].ToString().Trim();
                    }
                    else
                    {
                        smk_cod_adendo = "";
                    }
                }

                foreach (FilaEnvioClickvita itemOs in minhaLista)
                {

                    os_num = itemOs.OsNum;
                    os_serie = itemOs.OsSerie;
                    smm_num = itemOs.OsSmmNUm;
                    contador++;
                    if (ValidaRegistroAntesReenviar(itemOs, smk_cod_adendo))
                    {
                        string jobId = "";

                        if (Constantes.ATIVARHANGFIRE.Equals("S"))
                        {
                            jobId = BackgroundJob.Enqueue(() => _insereLaudoNaFila.InserirNaFilaIndividual(itemOs));
                        }
                        else
                        {
                            _insereLaudoNaFila.InserirNaFilaIndividual(itemOs);
                        }

                        // Recorded by the row's Id rather than by series and number, so each
                        // re-queued row keeps its own job id.
                        _ienviaLaudo.AtualizaJobIdEnviados(itemOs.Id, jobId);

                        Constantes.WriteLineLog("LaudoService.IntegrarLaudoEnviadosAlterados - jobId: " + jobId + " os: " + itemOs.OsNum + " serie: " + itemOs.OsSerie + " smm_num:" + itemOs.OsSmmNUm + " id:" + itemOs.Id);
                    }
                }

            }
            catch (Exception ex)
            {
                string msgErro = " OS: " + os_num + " Serie:" + os_serie + " SMM: " + smm_num + " cod adendo:" + smk_cod_adendo  + " reg: " + contador.ToString() + ". ";
                Constantes.LogArquivoLocal("IntegrarLaudo.IntegrarLaudoEnviadosAlterados - Erro ao carregar Distribuição de Laudos" + msgErro, ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("IntegrarLaudo.IntegrarLaudoEnviadosAlterados: " + msgErro + ex.Message);
            }

        }

        /// <summary>
        /// Returns true at the first rule that finds a change since the last send: newer adendo,
        /// different return number, different release time, financial block lifted or diligence
        /// block lifted. Returns false when none of them fires. The row and financial and diligence
        /// lookups all run first, whichever rule decides. A null row from GetMedicosEBase64Exame
        /// throws here, outside any try, and the caller's catch handles it.
        /// </summary>
        public bool ValidaRegistroAntesReenviar(FilaEnvioClickvita item, string smkCodAdendo)
        {
            DataRow rowEB64 = _ienviaLaudo.GetMedicosEBase64Exame(item.OsSerie, item.OsNum, item.OsSmmNUm);
            string osm_cnv = rowEB64["osm_cnv"].ToString().Trim();
            string osm_pln_cod = rowEB64["osm_pln_cod"].ToString().Trim();
            DataRow rowDrCnv_plano = _ienviaLaudo.getDrCnvPlano(osm_pln_cod, osm_cnv);

            bool lpend_fin_os_header = _ienviaLaudo.GetPendenciaFinanceiraOS(item.OsSerie, item.OsNum, rowDrCnv_plano);
            bool lpend_fin_item = _ienviaLaudo.getPendenciaFinanceiraItensOsItem(rowDrCnv_plano, item);

            string smk_diligen = "";
            string liberacao_mostrar_diligen = "";
            _ienviaLaudo.GetDiligenciamento(item.OsSerie.Trim(), item.OsNum.Trim(), item.OsSmmNUm.Trim(), out smk_diligen, out liberacao_mostrar_diligen);

            //Travar integracao de adendos antes de integrar o laudo a primeira vez
            if (smkCodAdendo.Length > 0)
            {
                try
                {
                    // Finds the latest date of an adendo row (tpcod S, code smkCodAdendo, one of
                    // four statuses) for the same patient whose parent series, order and item
                    // point to the report row. That report row is matched by its code and its
                    // rcl_dthr. Quotes in the two code strings are doubled before they are put
                    // into the text.
                    string scriptAdendo = "SELECT MAX(a.rcl_dthr) dtAdendo FROM rcl a, rcl b WHERE(a.rcl_pac = " + item.pac_cod + ") AND (a.rcl_tpcod = 'S') AND (a.rcl_cod ='" + smkCodAdendo.Replace("'", "''") + "' ) AND (a.rcl_p_osm_serie = b.rcl_osm_serie) AND (a.rcl_p_osm = b.rcl_osm) AND (a.rcl_p_smm = b.rcl_smm) AND (a.rcl_stat in ('X', 'L', 'I', 'E')) AND (b.rcl_pac = " + item.pac_cod + ") AND (b.rcl_tpcod = 'S') AND (b.rcl_cod = '" + (item.RclCod ?? "").Replace("'", "''") + "') AND (b.rcl_dthr = '" + DateTime.Parse(rowEB64["rcl_dthr"].ToString()).ToString("MM/dd/yyyy HH:mm:ss") + "')";

                    DataRow rowAdendo = _ienviaLaudo.execConsulta(scriptAdendo);

                    if (rowAdendo != null)
                    {
                        // An empty column, for example when MAX finds no adendo, is turned into
                        // DateTime.MinValue's text, so "no adendo" compares equal on both sides.
                        string rcl_dthr_adendo = rowEB64["rcl_dthr_adendo"].ToString().Length > 0 ? DateTime.Parse(rowEB64["rcl_dthr_adendo"].ToString()).ToString("MM/dd/yyyy HH:mm:ss") : DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");
                        string dtAdendoMaster = rowAdendo["dtAdendo"].ToString().Length > 0 ? DateTime.Parse(rowAdendo["dtAdendo"].ToString()).ToString("MM/dd/yyyy HH:mm:ss") : DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");
                        // A value formatted as 01/01/1900 00:00:00 is treated as empty too. A
                        // stored 1900 placeholder and a missing adendo therefore do not count as a
                        // change.
                        if (rcl_dthr_adendo.Equals("01/01/1900 00:00:00"))
                        {
                            rcl_dthr_adendo = DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");
                        }
                        if (dtAdendoMaster.Equals("01/01/1900 00:00:00"))
                        {
                            dtAdendoMaster = DateTime.MinValue.ToString("MM/dd/yyyy HH:mm:ss");
                        }
                        // Any difference counts, in either direction. Exceptions anywhere in this
                        // block are ignored and evaluation goes on to the rules below.
                        if (!rcl_dthr_adendo.Equals(dtAdendoMaster))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }

            if (!rowEB64["rcl_ret_num"].ToString().Equals(item.rcl_ret_num))
            {
                return true;
            }

            try
            {
                // Compares release times to the second, using the first 19 characters of the
                // stored text. Text that is shorter or cannot be parsed throws, and the catch
                // skips this rule.
                if (!DateTime.Parse(rowEB64["rcl_dthr_lib"].ToString().Substring(0, 19)).ToString("MM/dd/yyyy HH:mm:ss").Equals(
                    DateTime.Parse(item.rcl_dthr_lib.ToString()).ToString("MM/dd/yyyy HH:mm:ss")))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {

            }


            // Fires only when the row was held for a financial reason and neither the order header
            // nor this item still has a financial pending. item.obs must not be null here.
            if (item.obs.Contains(Constantes.PENDENCIA_FINANCEIRA()) && !(lpend_fin_os_header) && !(lpend_fin_item))
            {
                return true;
            }

            // Fires only when the row was held for diligence and the current diligence status is
            // neither C nor E and the release flag is not B.
            if (item.obs.Contains(Constantes.PENDENCIA_DILIGENCIAMENTO()) && !(smk_diligen.Equals("C")) && !(smk_diligen.Equals("E")) && !(liberacao_mostrar_diligen.Equals("B")))
            {
                return true;
            }


            return false;
        }


        /// <summary>
        /// These three methods pass straight through to the queue service, with no logging or error
        /// wrapping.
        /// </summary>
        public void Inicializa()
        {
            _insereLaudoNaFila.Inicializa();
        }

        public string consultaProcessamento()
        {
            return _insereLaudoNaFila.consultaProcessamento();
        }

        public void AtualizaStatusProcessamento(string status)
        {
            _insereLaudoNaFila.AtualizaStatusProcessamento(status);
        }

        /// <summary>
        /// Runs both resets with the same minute threshold. The process-id based reset runs before
        /// the general one.
        /// </summary>
        public void AjustarProcessos(int tempoMinutos, int quantidaProcessosParalelos)
        {
            //Ajustar status que ficararam presos ao parar o hangfire para debug ou reset do pc
            _ienviaLaudo.ResetarStatusLaudosComTempoAltoProcessamentoProcessId(tempoMinutos);
            //Ajustar o tempo de processamento do laudo
            _ienviaLaudo.ResetarStatusLaudosComTempoAltoProcessamento(tempoMinutos);
        }

        /// <summary>
        /// Moves the stored last-run day forward by exactly one day, and only when that day is
        /// before today. If the stored day is D and today is D+3, DiasEntreDatas gives 3 and D+1 is
        /// written, so catching up takes one successful run per missed day. A stored day equal to
        /// or after today is left as it is.
        /// </summary>
        public void AtualizaDataUtimaExecucaoStatus()
        {
            string dataAtual = DateTime.Now.ToString("yyyy-MM-dd");
            string ultimaData = BuscaUltimaDataExecStatusExame();

            Constantes.WriteLineLog("Atualiza data da ultima execucao de status: " + ultimaData);

            if ((ultimaData != dataAtual) && (DiasEntreDatas(ultimaData, dataAtual) > 0))
            {
                // Rebuilds the date from year, month and day alone, dropping any time part before
                // the one-day step.
                DateTime parsedDate = new DateTime(Convert.ToDateTime(ultimaData).Year, Convert.ToDateTime(ultimaData).Month, Convert.ToDateTime(ultimaData).Day);
                parsedDate = parsedDate.AddDays(1);
                // Written as dd/MM/yyyy, the only layout that the substrings in
                // BuscaUltimaDataExecStatusExame rearrange correctly.
                AddOrUpdateAppSettings("UltimaDataExecucaoStatusIntClickVita", parsedDate.ToString("dd/MM/yyyy"));
            }
        }

        public string BuscaUltimaDataExecStatusExame()
        {
            // Builds a new configuration on each call rather than caching it. AddJsonFile is not
            // optional here, so a missing file throws.
            IConfigurationRoot configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
            string ultimaDataExecucao = configuration.GetValue<string>("UltimaDataExecucaoStatusIntClickVita");

            // Turns dd/MM/yyyy into yyyy-MM-dd: characters 6 to 9 hold the year, 3 to 4 the month
            // and 0 to 1 the day. A value shorter than 10 characters makes Substring throw.
            ultimaDataExecucao = ultimaDataExecucao.Substring(6, 4) + '-' + ultimaDataExecucao.Substring(3, 2) + '-' + ultimaDataExecucao.Substring(0, 2);

            return ultimaDataExecucao;
        }

        /// <summary>
        /// Parses both strings and returns the whole days between them, with the fraction
        /// truncated. The result is negative when dataInicial is later than dataFinal, for example
        /// -2 for a start two days after the end.
        /// </summary>
        public static int DiasEntreDatas(string dataInicial, string dataFinal)
        {
            TimeSpan t = Convert.ToDateTime(dataFinal) - Convert.ToDateTime(dataInicial);
            int dias = t.Days;
            return dias;
        }
        /// <summary>
        /// Replaces or adds a top-level key in the appsettings.json found next to the application,
        /// then rewrites the whole file with indentation. Any failure only prints a console line
        /// and is not rethrown, so the caller carries on as if the write had succeeded.
        /// </summary>
        public static void AddOrUpdateAppSettings(string key, string value)
        {
            Constantes.WriteLineLog("Altera valor da chave do appsettings.");
            try
            {
                var filePath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                var json = File.ReadAllText(filePath);
                dynamic jsonObj = JsonConvert.DeserializeObject<JObject>(json);

                jsonObj[key] = value;
                string output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(filePath, output);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing app settings");
            }
        }
    }
}
