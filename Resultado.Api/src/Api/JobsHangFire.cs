/*
 * Reads settings from appsettings.json and from an INI file through GetIniService, checks them,
 * and puts a fresh renamed copy of the report generator executable next to the configured one. It
 * then builds one LaudoService from three workers that share a record cap. Unless only the web
 * service is to run, it either registers each pipeline step as a Hangfire recurring job or runs
 * each step once at startup, depending on AtivarHangFire. Any failure is written to a local log
 * and rethrown, wrapped, so the host does not start.
 */
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Resultado.Api.Service;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.servico;
using System;
using System.Linq.Expressions;
using System.IO;

namespace Resultado.Api
{

    /// <summary>
    /// Static holder for the startup extension that wires the report pipeline.
    /// </summary>
    public static class JobsHangFire
    {
        /// <summary>
        /// Extension on the app builder that changes Constantes statics and the Hangfire job store
        /// as side effects, then returns the same builder so startup calls can be chained.
        /// </summary>
        public static IApplicationBuilder IniciaJobsHangFire(this IApplicationBuilder app)
        {
            LogService log = new LogService();
            try
            {
                // Settings are read straight from appsettings.json rather than from the host's
                // configuration. The file is not marked optional, so if it is missing the
                // exception lands in the outer catch.
                var builder = new ConfigurationBuilder().AddJsonFile("appsettings.json");

                var config = builder.Build();

                var ignorar = config.GetValue<string>("Ignorar");
                var envioRetroativo = config.GetValue<string>("EnvioRetroativo");
                // Both cut-off dates are replaced further down by INI values, or by appsettings
                // values when Data_Via_Ini is "N".
                var dataCorteIni = "";
                var dataCorteFin = config.GetValue<string>("Data_Corte_Final");
                var dataViaIni = config.GetValue<string>("Data_Via_Ini");

                // Only an "S" after trimming selects the retroactive Hangfire database, which is
                // the one the table-cleanup job targets.
                var hangFireConnectionString = envioRetroativo.Trim().Equals("S") ? config.GetConnectionString("HangfireConnectionRetroativo") : config.GetConnectionString("HangfireConnection");
                // TryParse writes 0 to the out variable on failure, which wipes the 5000 set here.
                // The check below puts it back, so "abc" or "0" both end up as 5000. Negative
                // numbers pass through.
                var tamanhoLimiteTabelaJob = 5000;
                Int32.TryParse(config.GetValue<string>("LimiteTamanhoTabelaJobEmMB"), out tamanhoLimiteTabelaJob);
                if (tamanhoLimiteTabelaJob == 0) tamanhoLimiteTabelaJob = 5000;
                // Default cron expression: minute 0 of every twelfth hour.
                var IntervaloTempoVerificarTabelaJob = config.GetValue<string>("IntervaloTempoVerificarTabelaJob").Length > 0 ? config.GetValue<string>("IntervaloTempoVerificarTabelaJob") : "0 */12 * * *"; //padrao 12 horas "0 */12 * * *"
                var HabilitarIntervaloTempoVerificarTabelaJob = config.GetValue<string>("HabilitarIntervaloTempoVerificarTabelaJob").Length > 0 ? config.GetValue<string>("HabilitarIntervaloTempoVerificarTabelaJob") : "N";
                var processosManutencao = config.GetValue<string>("ProcessosManutencao");

                var pathIni = config.GetValue<string>("PathIni");
                var chaveIng = config.GetValue<string>("Ini_Ing_Cod");
                var urlRequest = config.GetValue<string>("Ini_Cod_Request");
                var urlExame = config.GetValue<string>("Ini_Cod_Exam");
                var chaveDataIni = config.GetValue<string>("Ini_Cod_DataCorteIni");
                var chaveDataFin = config.GetValue<string>("Ini_Cod_DataCorteFinal");
                var timerBuscarExames = config.GetValue<string>("TimerBuscarExames");
                var timerGerarLaudos = config.GetValue<string>("TimerGerarLaudos");
                var timerIntegrarExames = config.GetValue<string>("TimerIntegrarExames");
                var timerIntegrarExamesEnviados = config.GetValue<string>("TimerIntegrarExamesEnviados");
                var apenasWebService = config.GetValue<string>("ExecutarApenasWebService");
                if (apenasWebService.Length == 0) apenasWebService = "N";
                var timerManutencaoProcessos = config.GetValue<string>("TimerManutencaoProcessos");
                // Same TryParse pattern as above: an unparsable or zero value becomes 20 minutes.
                var tempoParaProcessarMinutos = 20;

                Int32.TryParse(config.GetValue<string>("TempoParaProcessarMinutos"), out tempoParaProcessarMinutos);
                if (tempoParaProcessarMinutos == 0) tempoParaProcessarMinutos = 20;

                // Blank becomes "N". This runs after the connection string was already chosen, and
                // that choice already treated blank as not retroactive.
                if (envioRetroativo.Trim().Length == 0) envioRetroativo = "N";

                // Each INI lookup builds its own GetIniService with its own ConexaoDB. The section
                // comes from Ini_Ing_Cod and the key from the matching config entry.
                dataCorteIni = new GetIniService(new ConexaoDB()).GetIniValue(pathIni, chaveIng, chaveDataIni, "");
                dataCorteFin = new GetIniService(new ConexaoDB()).GetIniValue(pathIni, chaveIng, chaveDataFin, "");
                // The comparison is case-sensitive. Only an exact "N" makes the appsettings dates
                // override the INI ones.
                if (dataViaIni.Equals("N"))
				{
                    dataCorteIni = config.GetValue<string>("Data_Corte_Inicial");
                    dataCorteFin = config.GetValue<string>("Data_Corte_Final");
				}

                // Number of parallel processes. Unparsable or zero falls back to 1.
                var totalProcessosParalelos = 1;
                Int32.TryParse(config.GetValue<string>("QtdProcessosParalelos"), out totalProcessosParalelos);
                if (totalProcessosParalelos == 0) totalProcessosParalelos = 1;

                // Age in minutes passed to both queue-reset steps. Unparsable or zero falls back
                // to 10.
                var tempoEmMinutos = 10;
                Int32.TryParse(config.GetValue<string>("TempoEmMinutosChecarRegistrosPendentes"), out tempoEmMinutos);
                if (tempoEmMinutos == 0) tempoEmMinutos = 10;

                var logarDadosClickVita = config.GetValue<string>("LogarDadosEnviadosClickVita");
                var logarCommandline = config.GetValue<string>("LogarCommandlineGeralaudo");

                // Shared global flag. Blank means "S". Only "S" schedules jobs through Hangfire;
                // any other value makes each step run once, synchronously, during startup.
                Constantes.ATIVARHANGFIRE = config.GetValue<string>("AtivarHangFire");
                if (Constantes.ATIVARHANGFIRE.Trim().Length == 0) Constantes.ATIVARHANGFIRE = "S";

                // The generator path must be set and must point to an existing file, or startup
                // stops here.
                Constantes.PATHGERALAUDO = config.GetValue<string>("PathGeraLaudo");
                if (Constantes.PATHGERALAUDO.Trim().Length == 0)
                    throw new Exception("Erro ao carregar a variável PathGeraLaudo do appsettings.json, informar o caminho do arquivo do geralaudo.exe.");
                if(!File.Exists(Constantes.PATHGERALAUDO))
                    throw new Exception("Arquivo da variável PathGeraLaudo ("+Constantes.PATHGERALAUDO+") do appsettings.json não existe.");

                var novoNomeGeraLaudo = Constantes.NOMEEXEGERALAUDOCONCATENAR();
                var pastaPath = Constantes.PATHGERALAUDO;
                // The copy goes in the same folder as the configured generator; Path.Combine joins
                // the folder and the file name with the host's separator.
                var caminho = Path.GetDirectoryName(pastaPath);
                // Target path for the renamed copy, built from the configured folder and the name
                // supplied by Constantes.
                var NovoCaminhoPath = Path.Combine(caminho, novoNomeGeraLaudo);

                // An earlier copy is removed so that the copy always matches the current
                // configured executable.
                if (File.Exists(NovoCaminhoPath))
                {
                    try
                    {
                        File.Delete(NovoCaminhoPath);
                    }
                    catch (Exception ea)
                    {
                        throw new Exception("Não foi possível deletar o arquivo ("+ Constantes.PATHGERALAUDOCONCATENAR + ")." + ea.Message);
                    }                     
                }

                // File.Copy without an overwrite flag needs the target to be absent, which the
                // delete above ensures. PATHGERALAUDOCONCATENAR is set only after the copy
                // succeeds.
                if (!File.Exists(NovoCaminhoPath))
                {
                    try
                    {
                        File.Copy(pastaPath, NovoCaminhoPath);//Copy geralaudo
                        Constantes.PATHGERALAUDOCONCATENAR = NovoCaminhoPath;
                    }
                    catch (Exception ea)
                    {
                        throw new Exception("Não foi possível criar o arquivo (" + Constantes.PATHGERALAUDOCONCATENAR + ")."+ea.Message);
                    }
                    
                }

                // Required keys are checked here, after the INI reads and the executable copy, so
                // those have already happened when a check fails.
                if (pathIni.Trim().Length == 0) throw new Exception("Erro ao carregar a variável PathIni do CADGF ou não informada no INI.");
                if (chaveIng.Trim().Length == 0) throw new Exception("Erro ao carregar a variável ini_ing_cod do CADGF ou não informada no INI.");
                if (urlRequest.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Request do CADGF ou não informada no INI.");
                if (urlExame.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Exam do CADGF ou não informada no INI.");
                if (timerBuscarExames.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerBuscarExames do appsettings.json.");
                if (timerGerarLaudos.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerGerarLaudos do appsettings.json.");
                if (timerIntegrarExames.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerIntegrarExames do appsettings.json.");
                if (timerIntegrarExamesEnviados.Trim().Length == 0) throw new Exception("Erro ao carregar a variável timerIntegrarExamesEnviados do appsettings.json.");
                if (dataCorteFin.Trim().Length == 0) throw new Exception("Erro ao carregar a variável dataCorte final do CADGF ou não informada no INI.");

                try
                {
                    // Reformats by position: characters 6–9 become the year, 3–4 the month and 0–1
                    // the day, so "DD/MM/YYYY" becomes "YYYY-MM-DD" whatever the separators are.
                    // Input shorter than 10 characters makes Substring throw, and that is reported
                    // with the bad value.
                    dataCorteFin = dataCorteFin.Substring(6, 4) + "-" + dataCorteFin.Substring(3, 2) + "-" + dataCorteFin.Substring(0, 2);
                }
                catch (Exception ea)
                {
                    throw new Exception("Problemas com o formato da data de corte final: " + dataCorteFin + ", " + ea.ToString());
                }                

                // The start date is required and reformatted only in retroactive mode. Otherwise
                // it is passed on to the jobs exactly as read, even if empty.
                if (envioRetroativo.Equals("S"))
                {
                    if (dataCorteIni.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Corte ini do CADGF ou não informada no INI.");
                    try
                    {
                        dataCorteIni = dataCorteIni.Substring(6, 4) + "-" + dataCorteIni.Substring(3, 2) + "-" + dataCorteIni.Substring(0, 2);
                    }
                    catch (Exception ea)
                    {
                        throw new Exception("Problemas com o formato da data de corte ini: " + dataCorteIni + ", " + ea.ToString());
                    }
                }

                // urlRequest and urlExame hold INI key names. The actual endpoint addresses are
                // resolved here and must not be blank.
                var urlReq = new GetIniService(new ConexaoDB()).GetIniValue(pathIni, chaveIng, urlRequest, "");
                if (urlReq.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Request do CADGF ou não informada no INI.");

                var urlExam = new GetIniService(new ConexaoDB()).GetIniValue(pathIni, chaveIng, urlExame, "");
                if (urlExam.Trim().Length == 0) throw new Exception("Erro ao carregar a variável Ing_Cod_Exam do CADGF ou não informada no INI.");

                // Every read of the services is capped by QuantidadeRegistros, as the Monitor's Worker sets it.
                var quantidadeRegistros = string.IsNullOrEmpty(config.GetValue<string>("QuantidadeRegistros")) ? 50 : int.Parse(config.GetValue<string>("QuantidadeRegistros"));
                // Each worker gets its own ConexaoDB, and all three share the same record cap.
                var serviceLaudo = new LaudoService(new ProcessaLaudoServico(new ConexaoDB()) { QuantidadeRegistros = quantidadeRegistros }, new EnviarLaudoServico(new ConexaoDB(), new SmartUtilService()) { QuantidadeRegistros = quantidadeRegistros }, new InsereLaudoNaFilaService(new ConexaoDB()) { QuantidadeRegistros = quantidadeRegistros });

                var postGresService = new PostGresService();

                // Any value other than "N" skips every job registration and run, so the method
                // only returns the builder.
                if (apenasWebService.Equals("N"))
                {
                    // Runs before any job is registered or executed.
                    serviceLaudo.Inicializa();

                    if (processosManutencao.Equals("S"))
                    {
                        if (Constantes.ATIVARHANGFIRE.Equals("S"))
                        {                            
                            // The text is the recurring job's id. AddOrUpdate with the same id
                            // replaces that job's schedule, while a changed text creates a new job
                            // and leaves the old one stored. Hangfire records the method and the
                            // argument values captured now, so config changes take effect only
                            // after a restart runs this again.
                            RecurringJob.AddOrUpdate("Resetar status dos laudos com tempo alto tempo de processamento.", () => serviceLaudo.AjustarProcessos(tempoParaProcessarMinutos, totalProcessosParalelos), timerManutencaoProcessos);
                        }
                        else
                        {
                            // Without Hangfire the step runs once here and blocks startup until it
                            // returns.
                            serviceLaudo.AjustarProcessos(tempoParaProcessarMinutos, totalProcessosParalelos);
                        }
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        // Both queue resets share the TimerIntegrarExamesEnviados schedule and the
                        // age limit tempoEmMinutos.
                        RecurringJob.AddOrUpdate("Resetar exames com problemas em fila_rcl_clickvita.", () => serviceLaudo.ResetarFilaRcl(tempoEmMinutos), timerIntegrarExamesEnviados);
                    }
                    else
                    {
                        serviceLaudo.ResetarFilaRcl(tempoEmMinutos);
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        RecurringJob.AddOrUpdate("Resetar exames com problemas na fila arquivos_integracao_clickvita.", () => serviceLaudo.ResetarArquivosIntegracao(tempoEmMinutos), timerIntegrarExamesEnviados);
                    }
                    else
                    {
                        serviceLaudo.ResetarArquivosIntegracao(tempoEmMinutos);
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        // The job id reads as queue insertion, but the method it calls is
                        // GerarLaudo, scheduled on TimerBuscarExames. It receives dataViaIni so
                        // that it knows where the dates came from.
                        RecurringJob.AddOrUpdate("Inserir laudo na fila.", () => serviceLaudo.GerarLaudo(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo, dataViaIni, logarCommandline), timerBuscarExames);
                    }
                    else
                    {
                        serviceLaudo.GerarLaudo(dataCorteIni, dataCorteFin, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo, dataViaIni, logarCommandline);
                    }


                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        // Both this step and the concatenation step run on TimerGerarLaudos.
                        RecurringJob.AddOrUpdate("Gerar os dados dos laudos.", () => serviceLaudo.IntegrarLaudo(urlReq, urlExam, ignorar, tempoParaProcessarMinutos, totalProcessosParalelos, dataViaIni, dataCorteIni, dataCorteFin), timerGerarLaudos);
                    }
                    else
                    {
                        serviceLaudo.IntegrarLaudo(urlReq, urlExam, ignorar, tempoParaProcessarMinutos, totalProcessosParalelos, dataViaIni, dataCorteIni, dataCorteFin);
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        RecurringJob.AddOrUpdate("Gerar os laudos concatenados", () => serviceLaudo.GerarLaudosConcatenados(tempoParaProcessarMinutos, totalProcessosParalelos, dataViaIni, dataCorteIni, dataCorteFin), timerGerarLaudos);
                    }
                    else
                    {
                        serviceLaudo.GerarLaudosConcatenados(tempoParaProcessarMinutos, totalProcessosParalelos, dataViaIni, dataCorteIni, dataCorteFin);
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        // Sending to ClickVita runs on its own TimerIntegrarExames schedule and
                        // takes the resolved request and exam addresses.
                        RecurringJob.AddOrUpdate("Enviar os laudos concatenados para o ClickVita", () => serviceLaudo.EnviarLaudos(urlReq, urlExam, logarDadosClickVita, dataCorteIni, dataCorteFin, dataViaIni), timerIntegrarExames);
                    }
                    else
                    {
                        serviceLaudo.EnviarLaudos(urlReq, urlExam, logarDadosClickVita, dataCorteIni, dataCorteFin, dataViaIni);
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        // Steps that sync already-sent reports and exam status share the
                        // TimerIntegrarExamesEnviados schedule.
                        RecurringJob.AddOrUpdate("Integrar laudos que ja foram enviados e sofreram alteracao com ClickVita", () => serviceLaudo.IntegrarLaudoEnviadosAlterados(dataViaIni, dataCorteIni, dataCorteFin), timerIntegrarExamesEnviados);
                    }
                    else
                    {
                        serviceLaudo.IntegrarLaudoEnviadosAlterados(dataViaIni, dataCorteIni, dataCorteFin);
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        RecurringJob.AddOrUpdate("Atualizar status dos exames com ClickVita", () => serviceLaudo.AtualizaStatusExame(dataCorteIni, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo, urlReq, urlExam, logarDadosClickVita), timerIntegrarExamesEnviados);
                    }
                    else
                    {
                        serviceLaudo.AtualizaStatusExame(dataCorteIni, totalProcessosParalelos, tempoParaProcessarMinutos, envioRetroativo, urlReq, urlExam, logarDadosClickVita);
                    }

                    if (Constantes.ATIVARHANGFIRE.Equals("S"))
                    {
                        // Cleans the Hangfire tables through the connection string chosen by
                        // retroactive mode, with the size limit and enable flag from appsettings,
                        // on the cron interval that defaults to every 12 hours.
                        RecurringJob.AddOrUpdate("Limpa a tabelade job do HangFire, evitando que ocupe espaco em disco", () => postGresService.LimparTabelas(hangFireConnectionString, tamanhoLimiteTabelaJob, HabilitarIntervaloTempoVerificarTabelaJob), IntervaloTempoVerificarTabelaJob);
                    }
                    else
                    {
                        postGresService.LimparTabelas(hangFireConnectionString, tamanhoLimiteTabelaJob, HabilitarIntervaloTempoVerificarTabelaJob);
                    }

                }
            }
            catch (Exception ex)
            {
                // Logs the full stack trace locally first, because the rethrown exception keeps
                // only the message.
                Constantes.LogArquivoLocal("Erro ao carregar Distribuição de Laudos", ex.Message, ex.StackTrace.ToString() + " - " + ex.Message);
                throw new Exception("Problemas ao carregar a aplicação: "+ex.Message);
            }


            // Reached only when every check passed.
            return app;
        }

     
    }   
}
