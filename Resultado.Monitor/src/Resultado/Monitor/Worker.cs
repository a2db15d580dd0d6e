/*
 * Runs as a hosted background service that processes laudos: it loads settings from
 * appsettings.json and the ClickVita INI, then hands them to one LaudoService built from three
 * step services. The constructor calls InicializarVariaveis first, so a missing or malformed
 * setting stops the worker before any service exists. ExecuteAsync passes control to StartApp,
 * which reads the first command-line argument. An empty argument or INI initialises the records.
 * An empty argument or MGL starts a loop that resets stuck GeraLaudo runs. Any other argument runs
 * one processing step, or every step, once per interval, or runs a single queue command and exits
 * the process. Each step is launched on the thread pool without being awaited, so the steps of one
 * round run at the same time and can still be running when the next round starts.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Resultado.Monitor.Service;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.servico;

namespace Resultado.Monitor
{
    /// <summary>
    /// Holds every setting as a field, because InicializarVariaveis fills the fields before the
    /// constructor copies them into the services and before StartApp passes them to each step.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private Timer _timer;
        /// <summary>
        /// Built once in the constructor; every step, reset and queue method goes through this
        /// instance, so they all share its settings and its three inner services.
        /// </summary>
        private readonly LaudoService serviceLaudo;
        private readonly LogService logService;
        /// <summary>
        /// Command-line arguments from the host; only the first element is read, and StartApp uses
        /// it to choose the execution mode.
        /// </summary>
        private readonly string[] _args;

        /// <summary>
        /// Obtem do Json o flag de envio retroativo
        /// </summary>
        private string retroativo;

        /// <summary>
        /// Obtem do Json a quantidade máxima de registros para deletar na tabela job do hangfire
        /// </summary>
        private int tamanhoLimiteTabelaJob;

        /// <summary>
        /// Variável para guardar o intervalo do tempo da thread de deletar e reorganizar tabelas.
        /// </summary>
        private string IntervaloTempoVerificarTabelaJob;

        /// <summary>
        /// Variável para habilitar o intervalo de tempo da thread de deletar e reorganizar tabelas.
        /// </summary>
        private string HabilitarIntervaloTempoVerificarTabelaJob;

        /// <summary>
        /// Variável para guardar os processos de manutenção.
        /// </summary>
        private string processosManutencao;

        /// <summary>
        /// Variável para guardar o INI do ClickVita.
        /// </summary>
        private string pathIni;
        /// <summary>
        /// Passed as the second argument of every GetIniValue call together with pathIni; a blank
        /// value stops InicializarVariaveis with an exception.
        /// </summary>
        private string ini_ing_cod;
        /// <summary>
        /// INI key read to get urlReq; it must be non-blank.
        /// </summary>
        private string Ing_Cod_Request;
        /// <summary>
        /// INI key read to get urlExame; it must be non-blank.
        /// </summary>
        private string Ing_Cod_Exam;
        /// <summary>
        /// INI key for the initial cut-off date; it is only required when envioRetroativo is "S".
        /// </summary>
        private string Ing_Cod_CorteIni;
        /// <summary>
        /// INI key for the final cut-off date, which is always required.
        /// </summary>
        private string Ing_Cod_CorteFin;

        /// <summary>
        /// Variável para guardar o timer das threads.
        /// </summary>
        private string timerBuscarExames;
        /// <summary>
        /// Must be non-blank, otherwise InicializarVariaveis throws; like timerBuscarExames, it is
        /// only checked, not read again here.
        /// </summary>
        private string timerGerarLaudos;
        /// <summary>
        /// Same rule as timerGerarLaudos: a blank value aborts start-up.
        /// </summary>
        private string timerIntegrarExames;
        /// <summary>
        /// Same rule: a blank value aborts start-up.
        /// </summary>
        private string timerIntegrarExamesEnviados;

        /// <summary>
        /// Variável para guardar se deve executar o apenas o webservice.
        /// </summary>
        private string executarApenasWebService;

        /// <summary>
        /// Variável para guardar o timer do serviço de manutenção.
        /// </summary>
        private string timerManutencaoProcessos;

        /// <summary>
        /// Variável para guardar os exames ignorados.
        /// </summary>
        private string ignorar;

        /// <summary>
        /// Variável para guardar o flag de envio retroativo dos laudos por RECORD_EXAME_DATE.
        /// </summary>
        private string envioRetroativo;

        /// <summary>
        /// Variável para guardar o tempo em minutos para processar o laudo
        /// </summary>
        private int tempoParaProcessarMinutos;

        /// <summary>
        /// Variável para guardar a data de corte ino INI.
        /// </summary>
        private string dataCorteIni;

        /// <summary>
        /// Variável para guardar a data de corte final do CADGF.
        /// </summary>
        private string dataCorteFin;

        /// <summary>
        /// Variável para guardar a quantidade de processos paralelos.
        /// </summary>
        private int totalProcessosParalelos;

        /// <summary>
        /// Variável para guardar o tempo em minutos para checar os registros que estão com status P
        /// ao iniciar a aplicação para zerar os processIds novos e setar como N.
        /// </summary>
        int tempoEmMinutos;

        /// <summary>
        /// Passed unchanged to EnviarLaudos and AtualizaStatusExame, which decide from it whether
        /// the data sent to ClickVita is logged.
        /// </summary>
        private string logarDadosClickVita;
        /// <summary>
        /// The path of the GeraLaudo executable, used as the source when the executable is copied
        /// under the concatenating name.
        /// </summary>
        private string caminhoOriginal;
        /// <summary>
        /// The file name of the copy, taken from Constantes.NOMEEXEGERALAUDOCONCATENAR().
        /// </summary>
        private string novoNome;
        /// <summary>
        /// The folder of the original executable; the copy is placed next to it.
        /// </summary>
        private string diretorioDestino;
        /// <summary>
        /// The full path of the copy; on success it also becomes
        /// Constantes.PATHGERALAUDOCONCATENAR.
        /// </summary>
        private string caminhoDestino;
        /// <summary>
        /// Read from the INI with Ing_Cod_Request as the key; passed to the integrate, send and
        /// status steps.
        /// </summary>
        private string urlReq;
        /// <summary>
        /// Read from the INI with Ing_Cod_Exam as the key; it goes to the same steps as urlReq.
        /// </summary>
        private string urlExame;
        /// <summary>
        /// Replaced by the DatasExecucao section of appsettings.json. That value is null when the
        /// section is absent, which is why the constructor checks it before giving it to the
        /// services.
        /// </summary>
        List<DatasExecucao> datasExecucao = new List<DatasExecucao>();
        /// <summary>
        /// Day count from DataAtualDiasBuscar; it defaults to 0 when the key is missing or blank.
        /// </summary>
        private int DataAtualDiasBuscar;
        /// <summary>
        /// Stays true when ProcessarGeraLaudoConcatenar is missing, blank or "S"; any other text,
        /// such as "N", makes it false.
        /// </summary>
        private bool ProcessarGeraLaudoConcatenar = true;
        private string ConcatenarLaudoGeralaudo;
        /// <summary>
        /// Cut-off date used only by the ELA step, which passes it instead of the INI dates.
        /// </summary>
        private string ELADataCorte = "";
        /// <summary>
        /// Falls back to 50 when QuantidadeRegistros is missing or blank; non-numeric text makes
        /// int.Parse throw.
        /// </summary>
        private int QuantidadeRegistros = 0;
        /// <summary>
        /// define o intervalo em minutos entre as execuções do Thread
        /// </summary>
        private int IntervaloThread;
        /// <summary>
        /// Copied only into EnviarLaudoServico; InicializarVariaveis overwrites the "N" starting
        /// value with the configured one.
        /// </summary>
        private string LimparRegistroarquivos_integracao_clickvita = "N";
        /// <summary>
        /// Cut-off date used only by the CRF command when it counts the processing queue.
        /// </summary>
        private string DataCorte;
        /// <summary>
        /// Normalised to "S" or "N": any configured value other than exactly "S" becomes "N".
        /// </summary>
        private string InstanciaMain;

        /// <summary>
        /// InicializarVariaveis must run before the services are built, because each service copies
        /// field values at construction. Any exception it throws makes the host fail to create the
        /// worker. _logger is assigned only afterwards, so code inside InicializarVariaveis cannot
        /// log through it; that method logs through UtilSmart instead.
        /// </summary>
        public Worker(string[] args, ILogger<Worker> logger)
        {
            _args = args;
            logService = new LogService();
            InicializarVariaveis();
            _logger = logger;

            // Each of the three step services gets its own ConexaoDB instance.
            ProcessaLaudoServico processaLaudoServico = new ProcessaLaudoServico(new ConexaoDB());
            // When the configuration had no DatasExecucao section the list is null, so the service
            // keeps whatever default it already holds.
            processaLaudoServico.datasExecucao = datasExecucao != null ? datasExecucao : processaLaudoServico.datasExecucao;
            processaLaudoServico.ProcessarGeraLaudoConcatenar = this.ProcessarGeraLaudoConcatenar;
            processaLaudoServico.DataAtualDiasBuscar = DataAtualDiasBuscar;
            processaLaudoServico.QuantidadeRegistros = QuantidadeRegistros;
            var smartUtilService = new SmartUtilService();
            // Only the sending service gets a SmartUtilService; it also receives the flag for
            // clearing the integration file records.
            EnviarLaudoServico enviarLaudoServico = new EnviarLaudoServico(new ConexaoDB(), smartUtilService);
            enviarLaudoServico.datasExecucao = datasExecucao != null ? datasExecucao : enviarLaudoServico.datasExecucao;
            enviarLaudoServico.DataAtualDiasBuscar = DataAtualDiasBuscar;
            enviarLaudoServico.QuantidadeRegistros = QuantidadeRegistros;
            enviarLaudoServico.LimparRegistroarquivos_integracao_clickvita = LimparRegistroarquivos_integracao_clickvita;
            InsereLaudoNaFilaService insereLaudoNaFilaService = new InsereLaudoNaFilaService(new ConexaoDB());
            insereLaudoNaFilaService.datasExecucao = datasExecucao != null ? datasExecucao : insereLaudoNaFilaService.datasExecucao;
            insereLaudoNaFilaService.DataAtualDiasBuscar = DataAtualDiasBuscar;
            insereLaudoNaFilaService.QuantidadeRegistros = QuantidadeRegistros;

            // LaudoService combines the three step services. The same shared values are set on it
            // as well, plus the concatenation flag, which only it receives.
            serviceLaudo = new LaudoService(processaLaudoServico, enviarLaudoServico, insereLaudoNaFilaService);
            serviceLaudo.datasExecucao = datasExecucao != null ? datasExecucao : serviceLaudo.datasExecucao;
            serviceLaudo.DataAtualDiasBuscar = DataAtualDiasBuscar;
            serviceLaudo.ConcatenarLaudoGeralaudo = ConcatenarLaudoGeralaudo;
            serviceLaudo.QuantidadeRegistros = QuantidadeRegistros;
        }

        /// <summary>
        /// Runs a throttled launch loop with a shared counter. Each pass raises the counter, polls
        /// every second while the counter is above totalProcessosParalelos, then starts a task that
        /// lowers the counter five seconds later. For example, with a limit of 1, pass one launches
        /// at counter 1; pass two reaches counter 2 and waits about five seconds until the first
        /// task has lowered it back.
        /// </summary>
        protected async Task ExecutarTesteContador(CancellationToken stoppingToken)
        {
            int contadorParalelos = 0;
            _logger.LogInformation("ExecuteAsync rodando as: {time}", DateTimeOffset.Now);

            // With y starting at 1 and rising before each pass while it is under 30, the loop body
            // runs 29 times.
            int x = 30;
            int y = 1;

            while (y < x)
            {
                y++;
                contadorParalelos++;
                var msgdebug = $"fluxo do while de fora contadorParalelos: {contadorParalelos}, x: {x}, y:{y} rodando as: {DateTimeOffset.Now}";
                _logger.LogInformation(msgdebug);

                // This wait releases only when a running testarContador lowers the shared counter,
                // because the lambda captures contadorParalelos and the ref writes go back to it.
                while (contadorParalelos > totalProcessosParalelos)
                {
                    msgdebug = $"Entrou no while da quantidade de threads contadorParalelos: {contadorParalelos}, x: {x}, y:{y} rodando as: {DateTimeOffset.Now}";
                    _logger.LogInformation(msgdebug);
                    Thread.Sleep(1000);
                }

                // The task is not awaited; the one-second sleep below only spaces out the
                // launches.
                Task.Run(async () =>
                {
                    testarContador(ref contadorParalelos);
                });
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Simulates a job: it logs, holds the thread for five seconds, then lowers the caller's
        /// counter through the ref parameter so that a waiting launcher can continue.
        /// </summary>
        public void testarContador(ref int contador)
        {
            _logger.LogInformation($"Executando a thread. contador: {contador} :rodando as: {DateTimeOffset.Now}");
            Thread.Sleep(5000);
            contador = contador - 1;
        }

        /// <summary>
        /// StartApp is async void and runs synchronously up to its first await, so this method
        /// returns only once that point is reached. In the default mode that is after the first
        /// round has been launched; the loops then keep running on their own until the token is
        /// cancelled.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            this.StartApp(stoppingToken);
        }

        /// <summary>
        /// Runs everything once instead of in loops. It initialises the records, resets the RCL
        /// queue and the integration files older than tempoEmMinutos, starts one background pass
        /// that resets stuck GeraLaudo runs, and then launches the full flow a single time.
        /// </summary>
        public void StartAppUmaVez()
        {
            _logger.LogInformation("ExecuteAsync rodando as: {time}", DateTimeOffset.Now);

            // Inicializa runs before the two resets, the same order that StartApp uses for its INI
            // step.
            serviceLaudo.Inicializa();
            serviceLaudo.ResetarFilaRcl(tempoEmMinutos);
            serviceLaudo.ResetarArquivosIntegracao(tempoEmMinutos);

            Task.Run(async () =>
            {
                try
                {
                    ExecutarFluxoMatarGeralaudo();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao executar fluxo de matar geralaudo.");
                }

                // This delay only keeps the background task open; nothing here waits for that
                // task.
                await Task.Delay(TimeSpan.FromMinutes(tempoParaProcessarMinutos));
            });

            try
            {
                _logger.LogInformation("Worker rodando as: {time}", DateTimeOffset.Now);
                this.ExecutarFluxo(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                    urlReq, urlExame, ignorar, logarDadosClickVita);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao executar fluxo principal.");
            }
        }

        /// <summary>
        /// The first argument picks the step. An empty argument initialises as INI does, then runs
        /// every step.
        /// </summary>
        public async void StartApp(CancellationToken stoppingToken)
        {
            // Verificar se o argumento foi passado
            string tipoExecucao = "";
            // With no arguments tipoExecucao stays empty, which selects the full mode: initialise,
            // run the reset loop and launch every step each interval.
            if (_args.Length > 0)
            {
                tipoExecucao = _args[0];
            }

            _logger.LogInformation($"ExecuteAsync rodando as: {DateTimeOffset.Now}, tipoExecucao: {tipoExecucao}");

            // Both the full mode and INI reset integration files older than tempoEmMinutos
            // (default 10) after Inicializa.
            if (tipoExecucao == "" || tipoExecucao == "INI")
            {
                _logger.LogInformation($"Inicializacao dos registros, rodando as: {DateTimeOffset.Now}, tipo: {tipoExecucao}");

                serviceLaudo.Inicializa();
                serviceLaudo.ResetarArquivosIntegracao(tempoEmMinutos);
                // INI ends the whole process, so it runs once; with no argument the loops below
                // run next.
                if (tipoExecucao == "INI") Environment.Exit(0);
            }

            // In the full mode this loop runs alongside the main loop below. With "MGL" alone, the
            // condition at 283 is false, so StartApp returns after starting this task and the task
            // keeps running until the host stops.
            if (tipoExecucao == "" || tipoExecucao == "MGL")
            {
                _ = Task.Run(async () =>
                {
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        try
                        {
                            _logger.LogInformation($"Matar GeraLaudo sem concluir processamento, rodando as: {DateTimeOffset.Now}, tipo: {tipoExecucao}");
                            ExecutarFluxoMatarGeralaudo();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Erro ao executar fluxo de matar geralaudo.");
                        }

                        // Waits tempoParaProcessarMinutos (default 20) between passes. A stop
                        // cancels the delay, and the exception this throws ends the task, because
                        // the delay sits outside the try.
                        await Task.Delay(TimeSpan.FromMinutes(tempoParaProcessarMinutos), stoppingToken);
                    }
                }, stoppingToken);
            }

            // Any argument other than MGL and INI enters this loop. An unrecognised value, such as
            // "XYZ", matches no branch, so it only logs once per interval.
            if (tipoExecucao == "" || (tipoExecucao != "MGL" && tipoExecucao != "INI"))
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        _logger.LogInformation($"Worker rodando as: {DateTimeOffset.Now}, tipo: {tipoExecucao}");

                        if (tipoExecucao == "")
                        {
                            // The full mode launches all five steps each round. The try below only
                            // covers starting the tasks, not the work they do.
                            this.ExecutarFluxo(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        if (tipoExecucao == "GL")
                        {
                            this.ExecutarFluxoGL(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        if (tipoExecucao == "ML")
                        {
                            this.ExecutarFluxoML(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        if (tipoExecucao == "GLC")
                        {
                            this.ExecutarFluxoGLC(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        if (tipoExecucao == "IL")
                        {
                            this.ExecutarFluxoIL(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        if (tipoExecucao == "ELA")
                        {
                            this.ExecutarFluxoELA(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        if (tipoExecucao == "ASE")
                        {
                            this.ExecutarFluxoASE(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        if (tipoExecucao == "MPATP")
                        {
                            this.ExecutarFluxoMatarProcessosComAltoTempoProcessamento(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                                urlReq, urlExame, ignorar, logarDadosClickVita);
                        }

                        // CRF registers this machine in the host queue with an empty type, prints
                        // three counts to the console (processing queue up to DataCorte, reset
                        // queue, host queue) and ends the process.
                        if (tipoExecucao == "CRF")
                        {
                            this.AdicionarFilaHost("");
                            this.ContarRegistrosFila(DataCorte);
                            this.ContarRegistrosFilaReset();
                            this.ContarRegistrosFilaHost();
                            Environment.Exit(0);
                        }

                        //cadastra um registro distribuido 
                        if (tipoExecucao == "IFR")
                        {
                            // An empty type registers an ordinary machine; IFRM passes "MAIN"
                            // instead.
                            this.AdicionarFilaReset("");
                            Environment.Exit(0);
                        }
                        //cadastra um registro distribuido main
                        if (tipoExecucao == "IFRM")
                        {
                            this.AdicionarFilaReset("MAIN");
                            Environment.Exit(0);
                        }

                        //remove os registros distribuidos
                        if (tipoExecucao == "RFR")
                        {
                            this.RemoverRegistrosFilaReset();
                            Environment.Exit(0);
                        }

                        //cadastra um registro ok nos distribuidos
                        if (tipoExecucao == "ROK")
                        {
                            this.AdicionarRegistroOkFilaReset();
                            Environment.Exit(0);
                        }

                        //retorno se tem registros ok e coloca no LOG
                        if (tipoExecucao == "CROK")
                        {
                            this.ObterRegistrosOkFilaHost();
                            Environment.Exit(0);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Erro ao executar fluxo principal.");
                    }

                    // IntervaloThread is in milliseconds, already converted from the minutes set
                    // in the configuration. WhenAny ends the wait on a stop without throwing.
                    await Task.WhenAny(Task.Delay(this.IntervaloThread, stoppingToken));
                }
            }
        }

        /// <summary>
        /// base.StopAsync cancels the stoppingToken, which ends the loops started by StartApp at
        /// their next check or delay.
        /// </summary>
        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Worker parando.");
            _timer?.Change(Timeout.Infinite, 0);
            return base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// base.StartAsync is what calls ExecuteAsync.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Worker iniciado.");
            return base.StartAsync(cancellationToken);
        }

        /// <summary>
        /// Resets records of both GeraLaudo and GeraLaudo concatenar whose processing has run
        /// longer than tempoParaProcessarMinutos, using the same limit for each.
        /// </summary>
        private void ExecutarFluxoMatarGeralaudo()
        {
            // Processo 0
            _logger.LogInformation("[GL] Executando fluxo de matar geralaudo com alto tempo de processamento. {time}", DateTimeOffset.Now);
            // The executable name comes from Constantes.GERALAUDO(); the second call uses
            // Constantes.GERALAUDOCONCATENAR().
            serviceLaudo.ResetarStatusLaudosComTempoAltoProcessamentoProcessIdNew(Constantes.GERALAUDO(), tempoParaProcessarMinutos);

            _logger.LogInformation("[GLC] Executando fluxo de matar geralaudoConcatenar com alto tempo de processamento. {time}", DateTimeOffset.Now);
            serviceLaudo.ResetarStatusLaudosComTempoAltoProcessamentoProcessIdNew(Constantes.GERALAUDOCONCATENAR(), tempoParaProcessarMinutos);
        }

        /// <summary>
        /// Starts the five steps as separate thread-pool tasks without awaiting them, so they run
        /// concurrently and the method returns at once. StartApp waits IntervaloThread after this
        /// returns, whether or not the tasks have finished, so long-running steps can overlap with
        /// the next round.
        /// </summary>
        private void ExecutarFluxo(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, string envioRetroativo,
            string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 1
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[01] Inserir Laudos na fila: {time}", DateTimeOffset.Now);
                // Uses the INI cut-off dates, which were converted to yyyy-MM-dd in
                // InicializarVariaveis; dataCorteIni is converted only when envioRetroativo is
                // "S".
                serviceLaudo.GerarLaudo(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo);
            });

            // Processo 2
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[02] Gerar dados para os Laudos serem integrados: {time}", DateTimeOffset.Now);
                serviceLaudo.IntegrarLaudo(urlReq, urlExame, ignorar, tempoParaProcessarMinutos, totalProcessosParalelos);
            });

            // Processo 3
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[03] Gerar Laudos Concatenado: {time}", DateTimeOffset.Now);
                serviceLaudo.GerarLaudosConcatenados(tempoParaProcessarMinutos, totalProcessosParalelos);
            });

            // Processo 4
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[04] Enviar Laudos para o ClickVita: {time}", DateTimeOffset.Now);
                serviceLaudo.EnviarLaudos(urlReq, urlExame, logarDadosClickVita, totalProcessosParalelos);
            });

            // Processo 5
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[05] Matar Processos Com Alto Tempo Processamento ClickVita: {time}", DateTimeOffset.Now);
                // The full flow uses MatarProcessosAltoTempoProcessamento here, while the MPATP
                // mode calls AjustarProcessos instead.
                serviceLaudo.MatarProcessosAltoTempoProcessamento(tempoParaProcessarMinutos, totalProcessosParalelos);
            });
        }

        /// <summary>
        /// Launches only the step that inserts laudos into the queue, using the same arguments as
        /// the full flow.
        /// </summary>
        private void ExecutarFluxoGL(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, string envioRetroativo,
            string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 1
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[01] Inserir Laudos na fila: {time}", DateTimeOffset.Now);
                serviceLaudo.GerarLaudo(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo);
            });
        }

        /// <summary>
        /// Launches only the integration step.
        /// </summary>
        private void ExecutarFluxoML(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, string envioRetroativo,
            string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 2
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[02] Gerar dados para os Laudos serem integrados: {time}", DateTimeOffset.Now);
                serviceLaudo.IntegrarLaudo(urlReq, urlExame, ignorar, tempoParaProcessarMinutos, totalProcessosParalelos);
            });
        }

        /// <summary>
        /// Launches only the concatenated laudo step.
        /// </summary>
        private void ExecutarFluxoGLC(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, string envioRetroativo,
            string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 3
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[03] Gerar Laudos Concatenado: {time}", DateTimeOffset.Now);
                serviceLaudo.GerarLaudosConcatenados(tempoParaProcessarMinutos, totalProcessosParalelos);
            });
        }

        /// <summary>
        /// Launches only the sending step to ClickVita.
        /// </summary>
        private void ExecutarFluxoIL(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, string envioRetroativo,
            string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 4
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[04] Enviar Laudos para o ClickVita: {time}", DateTimeOffset.Now);
                serviceLaudo.EnviarLaudos(urlReq, urlExame, logarDadosClickVita, totalProcessosParalelos);
            });
        }

        /// <summary>
        /// Launches only the step for laudos that were sent and later changed. It ignores its
        /// parameters and uses ELADataCorte from appsettings.json.
        /// </summary>
        private void ExecutarFluxoELA(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, string envioRetroativo,
            string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 5
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[05] Enviar Laudos Alterados para o ClickVita: {time}", DateTimeOffset.Now);
                // ELADataCorte is passed as read from the configuration; unlike the INI dates, it
                // is not reformatted.
                serviceLaudo.IntegrarLaudoEnviadosAlterados(this.ELADataCorte);
            });
        }

        /// <summary>
        /// Launches only the status update step; it uses dataCorteIni and ignores dataCorteFin and
        /// ignorar.
        /// </summary>
        private void ExecutarFluxoASE(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos, string envioRetroativo,
            string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 6
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[06] Atualizar status dos laudos para o ClickVita: {time}", DateTimeOffset.Now);
                serviceLaudo.AtualizaStatusExame(dataCorteIni, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo,
                    urlReq, urlExame, logarDadosClickVita);
            });
        }

        /// <summary>
        /// Launches only the process adjustment step through AjustarProcessos, with the processing
        /// time limit and the parallel count.
        /// </summary>
        private void ExecutarFluxoMatarProcessosComAltoTempoProcessamento(string dataCorteIni, string dataCorteFin, int totalProcessosParalelos, int tempoParaProcessarMinutos,
            string envioRetroativo, string urlReq, string urlExame, string ignorar, string logarDadosClickVita)
        {
            // Processo 5
            _ = Task.Run(async () =>
            {
                _logger.LogInformation("[05] Matar Processos Com Alto Tempo Processamento ClickVita: {time}", DateTimeOffset.Now);
                serviceLaudo.AjustarProcessos(tempoParaProcessarMinutos, totalProcessosParalelos);
            });
        }

        /// <summary>
        /// Prints the count to standard output, so a calling script can read it, and also returns
        /// it; CRF discards the return value.
        /// </summary>
        private Int32 ContarRegistrosFila(string dtCorte)
        {
            var qtd = this.serviceLaudo.ObterRegistrosFilaProcessar(dtCorte);
            Console.WriteLine(qtd.ToString());
            return qtd;
        }

        //Conta os registros do Fila Reset
        private Int32 ContarRegistrosFilaReset()
        {
            // Same output pattern for the reset queue.
            var qtd = this.serviceLaudo.ObterRegistrosFilaReset();
            Console.WriteLine(qtd.ToString());
            return qtd;
        }

        //Conta os registros do Fila Host
        private Int32 ContarRegistrosFilaHost()
        {
            // Same output pattern for the host queue.
            var qtd = this.serviceLaudo.ObterRegistrosFilaHost();
            Console.WriteLine(qtd.ToString());
            return qtd;
        }

        //remove os registros do Fila Reset
        private void RemoverRegistrosFilaReset()
        {
            this.serviceLaudo.RemoverFilaReset();
        }

        //cadastra o nome do computador para ser distribuido
        private void AdicionarFilaReset(string tipo)
        {
            // The machine name is the key that identifies this instance in the reset queue.
            string nomeDoComputador = Environment.MachineName;
            this.serviceLaudo.AdicionarFilaReset(nomeDoComputador, tipo);
        }

        //cadastra o computador main para ser o host
        private void AdicionarFilaHost(string tipo)
        {
            // Registers this machine in the host queue under the given type.
            string nomeDoComputador = Environment.MachineName;
            this.serviceLaudo.AdicionarFilaHost(nomeDoComputador, tipo);
        }

        //Obtem os registros ok do Fila Host
        private void ObterRegistrosOkFilaHost()
        {
            // The count is not returned here; whatever reporting happens is inside
            // ObterRegistrosOkFilaHost.
            this.serviceLaudo.ObterRegistrosOkFilaHost();
        }

        //cadastra o nome do computador para nao ser distribuido
        private void AdicionarRegistroOkFilaReset()
        {
            string nomeDoComputador = Environment.MachineName;
            // Marks this machine as done in the reset queue, using its machine name.
            this.serviceLaudo.AdicionarRegistroOkFilaReset(nomeDoComputador);
        }

        /// <summary>
        /// Reads appsettings.json, which AddJsonFile treats as required, so a missing file makes
        /// Build throw. It also reads the ClickVita INI through GetIniService, applies defaults,
        /// and sets the shared static values in Constantes. It copies the GeraLaudo executable
        /// under a second name and then validates the required values, throwing on the first one
        /// that fails.
        /// </summary>
        public void InicializarVariaveis()
        {
            //obtem os dados do ini do Clickvita
            GetIniService getIniService = new GetIniService(new ConexaoDB());

            var builder = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json");

            var config = builder.Build();

            this.LimparRegistroarquivos_integracao_clickvita = config.GetValue<string>("LimparRegistroarquivos_integracao_clickvita");

            this.ELADataCorte = config.GetValue<string>("ELADataCorte");
            this.InstanciaMain = config.GetValue<string>("InstanciaMain");
            this.InstanciaMain = (InstanciaMain == "S") ? "S" : "N";
            this.DataCorte = config.GetValue<string>("DataCorte");

            //obtem o tempo do interva da thread
            var intervaloMinutosThread = config.GetValue<string>("IntervaloThread");
            // The configured minutes are turned into milliseconds: "3" gives 180000. A missing,
            // empty or "0" value gives 300000 (five minutes), and non-numeric text makes int.Parse
            // throw.
            this.IntervaloThread = ((intervaloMinutosThread != null) && (intervaloMinutosThread != "") && intervaloMinutosThread != "0") ?
                int.Parse(intervaloMinutosThread) * 60000 : 5 * 60000; //valor default de 5;

            //obtem o tipo de volume que somente uma thread atuara no tratamento 
            var strQtdRegProcessarPeloCliente = config.GetValue<string>("QuantidadeRegistros");
            // A missing or blank value gives 50; the result reaches all four services through the
            // constructor.
            this.QuantidadeRegistros = (strQtdRegProcessarPeloCliente != null) && (strQtdRegProcessarPeloCliente != "") ?
                int.Parse(strQtdRegProcessarPeloCliente) : 50;

            //obtem o flag de geracao dos laudos por concatenacao
            var concatlaudo = config.GetValue<string>("ConcatenarLaudoGeralaudo");
            // Defaults to "S" when the key is missing or blank; otherwise the text is kept as
            // given.
            this.ConcatenarLaudoGeralaudo = (concatlaudo == null || concatlaudo == "") ? "S" : concatlaudo;

            //obtem o flag de retroativo dos registros de laudo por record exam date
            this.retroativo = config.GetValue<string>("EnvioRetroativo");

            //obtem o flag de processar os laudos no geralaudoconcatenar
            var processarConcatenar = config.GetValue<string>("ProcessarGeraLaudoConcatenar");
            this.ProcessarGeraLaudoConcatenar = (processarConcatenar == null || processarConcatenar == "" || processarConcatenar == "S");

            string getDataAtualDiasBuscar = config.GetValue<string>("DataAtualDiasBuscar");
            this.DataAtualDiasBuscar = (getDataAtualDiasBuscar != null) && (getDataAtualDiasBuscar != "") ? int.Parse(getDataAtualDiasBuscar) : 0;
            // Logs through UtilSmart because _logger has not been assigned yet at this point.
            UtilSmart.RegistrarLogWindows($"Pegou a data por aqui: Resultado.Monitor.Worker. DataAtual: {DataAtualDiasBuscar}");



            // Get returns null when the section is absent, and the constructor then keeps each
            // service's own list.
            this.datasExecucao = config.GetSection("DatasExecucao").Get<List<DatasExecucao>>();

            // EnvioRetroativo must be present, because Trim is called on it. "S" selects
            // HangfireConnectionRetroativo; any other value selects HangfireConnection.
            string gethangfirecon = this.retroativo.Trim().Equals("S") ? ConfigurationExtensions.GetConnectionString(config, "HangfireConnectionRetroativo") :
                ConfigurationExtensions.GetConnectionString(config, "HangfireConnection");


            //define o default quando o valor não informado no Json
            this.tamanhoLimiteTabelaJob = 5000;

            //obtem do Json o limite de tamanho da tabela job em MB.
            int.TryParse(config.GetValue<string>("LimiteTamanhoTabelaJobEmMB"), out this.tamanhoLimiteTabelaJob);
            this.IntervaloTempoVerificarTabelaJob = (config.GetValue<string>("IntervaloTempoVerificarTabelaJob")).Length > 0 ?
                config.GetValue<string>("IntervaloTempoVerificarTabelaJob") : "0 */12 * * *"; //a cada 12 horas

            // Same pattern: the key must exist, and empty text gives "N".
            this.HabilitarIntervaloTempoVerificarTabelaJob = (config.GetValue<string>("HabilitarIntervaloTempoVerificarTabelaJob")).Length > 0 ?
                config.GetValue<string>("HabilitarIntervaloTempoVerificarTabelaJob") : "N";

            // Stored as read; there is no default and no validation.
            this.processosManutencao = config.GetValue<string>("ProcessosManutencao");

            //guarda o ini do clickvita
            this.pathIni = config.GetValue<string>("PathIni");
            // These INI coordinates are checked for blanks further down, after the cut-off dates
            // have already been read with them.
            this.ini_ing_cod = config.GetValue<string>("Ini_Ing_Cod");
            this.Ing_Cod_Request = config.GetValue<string>("Ini_Cod_Request");
            this.Ing_Cod_Exam = config.GetValue<string>("Ini_Cod_Exam");
            this.Ing_Cod_CorteIni = config.GetValue<string>("Ini_Cod_DataCorteIni");
            this.Ing_Cod_CorteFin = config.GetValue<string>("Ini_Cod_DataCorteFinal");

            //guarda os timer das threads
            this.timerBuscarExames = config.GetValue<string>("TimerBuscarExames");
            this.timerGerarLaudos = config.GetValue<string>("TimerGerarLaudos");
            this.timerIntegrarExames = config.GetValue<string>("TimerIntegrarExames");
            this.timerIntegrarExamesEnviados = config.GetValue<string>("TimerIntegrarExamesEnviados");
            this.executarApenasWebService = config.GetValue<string>("ExecutarApenasWebService");
            // The key must exist, because Length is read; empty text becomes "N".
            if (executarApenasWebService.Length == 0) executarApenasWebService = "N";
            this.timerManutencaoProcessos = config.GetValue<string>("TimerManutencaoProcessos");

            this.ignorar = config.GetValue<string>("Ignorar");
            this.envioRetroativo = config.GetValue<string>("EnvioRetroativo");

            //guarda o tempo para processar o laudo inclusive para matar processos que nao terminaram a execucao dentro desse tempo
            this.tempoParaProcessarMinutos = 20; //default
            // TryParse writes 0 when the key is missing or not a number, and the next line turns 0
            // into 20. For example, "abc" gives 0, which becomes 20, while "30" stays 30.
            int.TryParse(config.GetValue<string>("TempoParaProcessarMinutos"), out this.tempoParaProcessarMinutos);
            if (this.tempoParaProcessarMinutos == 0) this.tempoParaProcessarMinutos = 20;

            //se não informado ou vazio, default N
            if (this.envioRetroativo.Trim().Length == 0) this.envioRetroativo = "N";

            //busca do ini as datas de corte
            this.dataCorteIni = getIniService.GetIniValue(this.pathIni, this.ini_ing_cod, this.Ing_Cod_CorteIni, "");
            // Both dates are read before the INI coordinates are validated; an empty default comes
            // back when the key is not found.
            this.dataCorteFin = getIniService.GetIniValue(this.pathIni, this.ini_ing_cod, this.Ing_Cod_CorteFin, "");

            //pega a quantidade de processos paralelos para subir para o sistema
            this.totalProcessosParalelos = 1; //default
            // Same TryParse pattern: a missing, invalid or zero value gives 1 parallel process.
            int.TryParse(config.GetValue<string>("QtdProcessosParalelos"), out this.totalProcessosParalelos);
            if (this.totalProcessosParalelos == 0) this.totalProcessosParalelos = 1;

            //obtem o tempo que será executado quando faz a checagem se os registros estao acima de X minutos para rodar o processIdNew
            this.tempoEmMinutos = 10; //default
            // Same pattern: a missing, invalid or zero value gives 10 minutes, used for the
            // pending-record and integration-file resets.
            int.TryParse(config.GetValue<string>("TempoEmMinutosChecarRegistrosPendentes"), out this.tempoEmMinutos);
            if (this.tempoEmMinutos == 0) this.tempoEmMinutos = 10;

            //obtem o flag para logar os dados que são enviados ao clickvita
            this.logarDadosClickVita = config.GetValue<string>("LogarDadosEnviadosClickVita");

            //obtem o flag pata executar o hangfire
            Constantes.ATIVARHANGFIRE = config.GetValue<string>("AtivarHangFire");
            // Constantes.ATIVARHANGFIRE is static and shared across the program; blank text
            // becomes "S".
            if (Constantes.ATIVARHANGFIRE.Trim().Length == 0) Constantes.ATIVARHANGFIRE = "S";

            //Obtem o path do GeraLaudo
            Constantes.PATHGERALAUDO = config.GetValue<string>("PathGeraLaudo");
            // The path is required and must point to an existing file; both checks throw before
            // any copy is attempted.
            if (Constantes.PATHGERALAUDO.Trim().Length == 0)
            {
                throw new Exception("Erro ao carregar a variável PathGeraLaudo do appsettings.json, informar o caminho do arquivo do geralaudo.exe.");
            }
            if (!File.Exists(Constantes.PATHGERALAUDO))
            {
                throw new Exception("Arquivo da variável PathGeraLaudo (" + Constantes.PATHGERALAUDO + ") do appsettings.json não existe.");
            }

            //Duplica o geralaudo.exe para o geralaudoconcatenar.exe

            caminhoOriginal = Constantes.PATHGERALAUDO;
            // The copy gets the name from Constantes.NOMEEXEGERALAUDOCONCATENAR() and sits in the
            // same folder as the original.
            novoNome = Constantes.NOMEEXEGERALAUDOCONCATENAR();
            // Path.Combine joins the directory and the file name with the host's separator.
            diretorioDestino = Path.GetDirectoryName(caminhoOriginal);
            caminhoDestino = Path.Combine(diretorioDestino, novoNome);

            // Se o arquivo de destino já existir, removê-lo
            if (File.Exists(caminhoDestino))
            {
                try
                {
                    File.Delete(caminhoDestino);
                }
                catch (Exception)
                {
                }
            }

            // Copiar o arquivo para o destino com o novo nome
            if (!File.Exists(caminhoDestino))
            {
                try
                {
                    File.Copy(caminhoOriginal, caminhoDestino);
                    // The static path is set only after the copy succeeds; a failed copy leaves it
                    // unchanged.
                    Constantes.PATHGERALAUDOCONCATENAR = caminhoDestino;
                }
                catch (Exception)
                {
                }
            }



            //validar as variaveis
            if (this.pathIni.Trim().Length == 0) throw new Exception("Erro ao carregar a variável PathIni do CADGF ou não informada no INI.");
            // These checks throw on the first blank INI coordinate or timer value, and the message
            // names the failing setting.
            if (this.ini_ing_cod.Trim().Length == 0) throw new Exception("Erro ao carregar a variável ini_ing_cod do CADGF ou não informada no INI.");
            if (this.Ing_Cod_Request.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Request do CADGF ou não informada no INI.");
            if (this.Ing_Cod_Exam.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Exam do CADGF ou não informada no INI.");
            if (this.timerBuscarExames.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerBuscarExames do appsettings.json.");
            if (this.timerGerarLaudos.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerGerarLaudos do appsettings.json.");
            if (this.timerIntegrarExames.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerIntegrarExames do appsettings.json.");
            if (this.timerIntegrarExamesEnviados.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerIntegrarExamesEnviados do appsettings.json.");

            // The final cut-off date is always required; the initial one is checked only in
            // retroactive mode.
            if (this.dataCorteFin.Trim().Length == 0) throw new Exception("Erro ao carregar a variável dataCorte final do CADGF ou não informada no INI.");
            //validar o formato do datacorte final: 01/04/2023
            try
            {
                //converter para 2023-04-01
                this.dataCorteFin = this.dataCorteFin.Substring(6, 4) + "-" + this.dataCorteFin.Substring(3, 2) + "-" + this.dataCorteFin.Substring(0, 2);
            }
            catch (Exception ex)
            {
                // The conversion takes characters by position: "01/04/2023" becomes "2023-04-01".
                // The separators are not checked, so "01-04-2023" gives the same result. A string
                // under 10 characters makes Substring(6, 4) throw, and that is rethrown here with
                // the value in the message.
                throw new Exception("Problemas com o formato da data de corte final: " + this.dataCorteFin + ", " + ex.ToString());
            }

            // This is an exact, case-sensitive match after the default was applied, so only "S"
            // requires and converts the initial date.
            if (this.envioRetroativo.Equals("S"))
            {
                if (this.dataCorteIni.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Corte ini do CADGF ou não informada no INI.");
                //validar o formato do datacorte ini: 01/04/2023
                try
                {
                    //converter para 2023-04-01
                    this.dataCorteIni = this.dataCorteIni.Substring(6, 4) + "-" + this.dataCorteIni.Substring(3, 2) + "-" + this.dataCorteIni.Substring(0, 2);
                }
                catch (Exception ex)
                {
                    // Same positional conversion and error handling as the final date.
                    throw new Exception("Problemas com o formato da data de corte ini: " + this.dataCorteIni + ", " + ex.ToString());
                }
            }


            //obtem dos dados do INi os valor do request e exam
            this.urlReq = getIniService.GetIniValue(this.pathIni, this.ini_ing_cod, this.Ing_Cod_Request, "");
            // Both URLs must come back non-blank from the INI, otherwise start-up stops here.
            if (this.urlReq.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Request do CADGF ou não informada no INI.");
            this.urlExame = getIniService.GetIniValue(this.pathIni, this.ini_ing_cod, this.Ing_Cod_Exam, "");
            if (this.urlExame.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Exam do CADGF ou não informada no INI.");
        }

        /// <summary>
        /// Finds every running process with the given name (GetProcessesByName expects the name
        /// without its extension). It kills each one and waits for it to exit. A failure on one
        /// process is printed to the console and the loop moves on to the next.
        /// </summary>
        public void KillProcess(string processName)
        {
            Process[] processos = Process.GetProcessesByName(processName);

            foreach (var processo in processos)
            {
                try
                {
                    Console.WriteLine($"Matando processo: {processo.ProcessName} (ID: {processo.Id})");
                    processo.Kill();  // Mata o processo
                    processo.WaitForExit();  // Espera ele sair completamente
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erro ao finalizar o processo " + processo.ProcessName + ": " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Same as the overload above, except that the process whose Id equals processId is
        /// skipped. For example, passing the current process Id kills every other instance with
        /// that name but leaves this one running.
        /// </summary>
        public void KillProcess(string processName, int processId)
        {
            Process[] processos = Process.GetProcessesByName(processName);

            foreach (var processo in processos)
            {
                try
                {
                    // The skip happens inside the try, so an Id lookup failure is reported the
                    // same way as a failed kill.
                    if (processo.Id == processId)
                        continue;

                    Console.WriteLine($"Matando processo: {processo.ProcessName} (ID: {processo.Id})");
                    processo.Kill();  // Mata o processo
                    processo.WaitForExit();  // Espera ele sair completamente
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erro ao finalizar o processo " + processo.ProcessName + ": " + ex.Message);
                }
            }
        }
    }
}
