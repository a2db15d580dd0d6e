/*
 * Runs a background loop that keeps a child executable running from an extracted copy of a bundled
 * zip. ExecuteAsync exits at once if another copy of this service is running, then reads its
 * settings from appsettings.json. On each pass it extracts lib/publish.zip into the configured
 * folder when that folder is missing. When AutoExec is "S" and no Resultado.Informacoes process is
 * found, it starts that executable with the configured argument, waits for it to end, and echoes
 * its output. The other public helpers kill processes by name, extract a zip, or start an
 * executable with or without waiting.
 */
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.IO.Compression;

namespace Resultado.Service
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// True only when the AutoExec setting is exactly "S", so any other value or a missing key
        /// disables it; it is read once at startup.
        /// </summary>
        private bool autoExec;
        
        private void ChecarExecucaoServico()
        {
            Process[] processoSME = Process.GetProcessesByName("Resultado.Service");            
            // The lookup also finds this process itself, so a count above one means another copy
            // is already running, and the whole process then exits with code 0.
            if (processoSME.Count() > 1)
            {
                // Encerra para nao executar em duplicidade a aplicacao
                Environment.Exit(0);
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Runs before anything else, so a duplicate instance never touches the extraction
                // folder.
                ChecarExecucaoServico();

                // Configuração para ler o appsettings.json
                var config = new ConfigurationBuilder()
                    .AddJsonFile("appsettings.json")
                    .Build();

                // Caminho base onde o serviço está rodando
                var path = AppDomain.CurrentDomain.BaseDirectory;
              
                // Folder for the extracted files, taken relative to the base directory unless it
                // is an absolute path, which Path.Combine keeps as it is.
                var pathZip = config.GetValue<string>("pathZip");
                // Passed unchanged as the command-line argument to the child executable.
                var ProcessoMain = config.GetValue<string>("ProcessoMain");

                autoExec = config.GetValue<string>("AutoExec") == "S";

                // Each pass ends with a ten-second wait, but a pass that starts the child also
                // lasts until the child exits, so the next check comes ten seconds after it ends.
                while (!stoppingToken.IsCancellationRequested)
                {
                    Console.WriteLine($"Servico integracao torteto rodando: {DateTimeOffset.Now}");
                    string filePath = string.Empty;
                    string processo = string.Empty;

                    // Extraindo o zip
                    string zipPath = Path.Combine(path, pathZip);
                    string zipOriginal = Path.Combine(path, "lib", "publish.zip");

                    // Extraction happens only when the folder is missing, so an existing folder is
                    // never refreshed from the zip, even if the zip changes.
                    if (!Path.Exists(zipPath))
                    {
                        //Realiza primeira extração antes de qualquer operação
                        ExtractZip(zipOriginal, zipPath);
                    }

                    if (autoExec)
                    {
                        // Verificando se a aplicacao esta em execucao
                        filePath = Path.Combine(zipPath, "Resultado.Informacoes.exe");
                        processo = ProcessoMain;
                        // The match uses the process name without the .exe extension, so any
                        // process with that name counts, wherever it was started from.
                        Process[] processoSME = Process.GetProcessesByName("Resultado.Informacoes");                        
                        if (processoSME.Count() == 0)
                        {                            
                            Console.WriteLine($"Iniciando a execucao: {DateTimeOffset.Now}");

                            var startInfo = new ProcessStartInfo
                            {
                                FileName = filePath,
                                Arguments = processo,
                                Verb = "runas",
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                CreateNoWindow = true
                            };

                            // The using block disposes the process object only after the child has
                            // exited and its output has been read.
                            using (Process processoInformacoes = new Process { StartInfo = startInfo })
                            {
                                processoInformacoes.Start();

                                // Lê a saída e o erro de forma assíncrona, os dois ao mesmo tempo
                                Task<string> saida = processoInformacoes.StandardOutput.ReadToEndAsync();
                                // The stdout read was started as a task before stderr is awaited,
                                // so both pipes drain together and the child cannot stall on a
                                // full buffer.
                                string error = await processoInformacoes.StandardError.ReadToEndAsync();
                                string output = await saida;

                                // Aguarda o término do processo
                                processoInformacoes.WaitForExit();

                                // Exibe a saída no console do C#
                                Console.WriteLine("Saída: " + output);
                                Console.WriteLine("Erro: " + error);

                              
                            }

                        }
                        else
                        {
                            Console.WriteLine($"Ja encontra-se em execucao: {DateTimeOffset.Now}");
                        }

                        // If stoppingToken is cancelled during this wait, Task.Delay throws, and
                        // that exception reaches the catch below.
                        await Task.Delay(10000, stoppingToken);
                    } else
                    {
                        Console.WriteLine($"Serviço não configurado para executar automaticamente: {DateTimeOffset.Now}");
                        await Task.Delay(10000, stoppingToken);
                    }                   
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop, which sits inside this try; it is rethrown so the
                // host stops with the failure instead of running on without the loop.
                Console.WriteLine(ex.Message + ":" + ex.StackTrace);
                throw;
            }
        }

        public void KillProcess(string processName)
        {
            // Kills every process with this name, including this one if the name matches; a
            // failure on one process is logged and the rest are still tried.
            Process[] processes = Process.GetProcessesByName(processName); // Ex: "chrome"
            foreach (var process in processes)
            {
                try
                {
                    Console.WriteLine($"Matando processo: {process.ProcessName} (ID: {process.Id})");
                    process.Kill(); // Força a finalização do processo
                    // Blocks until the killed process has actually ended before moving to the next
                    // one.
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Erro ao finalizar o processo {process.ProcessName}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Works like the overload above but spares the process whose Id equals processId; for
        /// example, with processes 10 and 12 and a processId of 12, only 10 is killed.
        /// </summary>
        public void KillProcess(string processName, int processId)
        {
            Process[] processes = Process.GetProcessesByName(processName); // Ex: "chrome"
            foreach (var process in processes)
            {
                try
                {
                    // Verifica se o processo atual é o que você não quer finalizar
                    if (process.Id == processId)
                    {
                        continue; // Ignora esse processo
                    }

                    Console.WriteLine($"Matando processo: {process.ProcessName} (ID: {process.Id})");
                    process.Kill(); // Força a finalização do processo
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Erro ao finalizar o processo {process.ProcessName}: {ex.Message}");
                }
            }
        }

        public void ExtractZip(string zipPath, string extractPath)
        {
            try
            {
                // Remove o diretório de destino existente
                if (Directory.Exists(extractPath))
                {
                    // Deleting first leaves only the zip's contents in the folder; without it,
                    // ExtractToDirectory would fail on files that are already present.
                    Directory.Delete(extractPath, true);
                }

                // Garante que o diretório de destino existe
                Directory.CreateDirectory(extractPath);

                ZipFile.ExtractToDirectory(zipPath, extractPath);
                Console.WriteLine("Extração concluída.");
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers cannot tell whether the folder was filled.
                Console.WriteLine("Erro ao extrair o ZIP: " + ex.Message);
            }
        }

        public void RunExe(string exePath, string arguments)
        {
            try
            {
                if (File.Exists(exePath))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        CreateNoWindow = false,                        
                    };

                    Process process = new Process { StartInfo = startInfo };
                    // Starts the program and returns at once, without waiting for it or reading
                    // its output; a missing file or a failed start is only logged.
                    process.Start();
                }
                else
                {
                    Console.WriteLine("Executável não encontrado.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao executar o arquivo: " + ex.Message);
            }
        }

        public void RunExeAwait(string exePath, string arguments)
        {
            try
            {
                if (File.Exists(exePath))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        CreateNoWindow = false,
                    };

                    Process process = new Process { StartInfo = startInfo };
                    process.Start();
                    // Blocks the calling thread until the program exits; the console window is not
                    // hidden and its output is not captured.
                    process.WaitForExit();
                }
                else
                {
                    Console.WriteLine("Executável não encontrado.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao executar o arquivo: " + ex.Message);
            }
        }

        public void executar(string tipo)
        {
        }

        public void executarAwait(string tipo)
        {
        }

    }
}
