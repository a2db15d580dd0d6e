/*
 * Checks that the Worker service unpacks lib/publish.zip into a target folder and starts the
 * program inside it, against a temporary folder. Preparar zips a shell script that appends its
 * arguments to a mark file and then sleeps, and writes appsettings.json beside the test binaries
 * with pathZip set to the target folder. Every test but one calls Preparar before building the
 * Worker, because the zip and the settings file are shared in the base directory and must already
 * be in place. The tests then start the worker, wait, cancel, and inspect the folder and the mark
 * file.
 */
using System.IO.Compression;
using Resultado.Service;

namespace Resultado.Tests
{
    /// <summary>
    /// The worker on a temporary folder, with a lib/publish.zip beside it whose
    /// Resultado.Informacoes.exe writes a mark when started and keeps running.
    /// </summary>
    public class WorkerTests
    {
        private static readonly string Base = AppContext.BaseDirectory;

        /// <summary>
        /// Overwrites the shared lib/publish.zip and appsettings.json on each call, so tests that
        /// use it cannot run side by side with different settings. autoExec goes straight into
        /// AutoExec, for example "S" or "N".
        /// </summary>
        private static (string pasta, string marca) Preparar(string autoExec)
        {
            string temporaria = Directory.CreateTempSubdirectory().FullName;
            string conteudo = Path.Combine(temporaria, "conteudo"), pasta = Path.Combine(temporaria, "Informacoes"), marca = Path.Combine(temporaria, "marca.txt");
            Directory.CreateDirectory(conteudo);
            string programa = Path.Combine(conteudo, "Resultado.Informacoes.exe");
            // The script appends "$@" to the mark file, so a single start with ProcessoMain "MAIN"
            // leaves exactly one line, MAIN. The sleep 60 keeps the process running past the
            // checks.
            File.WriteAllText(programa, "#!/bin/sh\necho \"$@\" >> " + marca + "\nsleep 60\n");
            File.SetUnixFileMode(programa, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.CreateDirectory(Path.Combine(Base, "lib"));
            // ZipFile.CreateFromDirectory throws if the destination already exists, so any earlier
            // zip is deleted first.
            File.Delete(Path.Combine(Base, "lib", "publish.zip"));
            ZipFile.CreateFromDirectory(conteudo, Path.Combine(Base, "lib", "publish.zip"));
            File.WriteAllText(Path.Combine(Base, "appsettings.json"), "{ \"pathZip\": \"" + pasta + "\", \"ProcessoMain\": \"MAIN\", \"AutoExec\": \"" + autoExec + "\" }");
            return (pasta, marca);
        }

        [Fact]
        public void DescompactaUmaVezEIniciaOProgramaUmaVez()
        {
            var (pasta, marca) = Preparar("S");
            var worker = new Worker();
            using var parar = new CancellationTokenSource();

            worker.StartAsync(parar.Token);
            var limite = DateTime.Now.AddSeconds(20);
            while (!File.Exists(marca) && DateTime.Now < limite) Thread.Sleep(200);
            // sinal.txt is placed after the program has started. If it is still there 12 seconds
            // later, the folder was not unpacked again over it, and the single MAIN line shows
            // there was no second start.
            File.WriteAllText(Path.Combine(pasta, "sinal.txt"), "");
            Thread.Sleep(12000);
            parar.Cancel();

            Assert.Equal(new[] { "MAIN" }, File.ReadAllLines(marca));
            Assert.True(File.Exists(Path.Combine(pasta, "sinal.txt")));
        }

        [Fact]
        public void SemAutoExecSoDescompacta()
        {
            var (pasta, marca) = Preparar("N");
            var worker = new Worker();
            using var parar = new CancellationTokenSource();

            worker.StartAsync(parar.Token);
            Thread.Sleep(3000);
            parar.Cancel();

            Assert.True(File.Exists(Path.Combine(pasta, "Resultado.Informacoes.exe")));
            Assert.False(File.Exists(marca));
        }

        [Fact]
        public void ErroNoLacoFalhaOServico()
        {
            // The settings have no pathZip and Preparar is not called. ExecuteTask is therefore
            // expected to fault, and Wait rethrows that fault as an AggregateException.
            File.WriteAllText(Path.Combine(Base, "appsettings.json"), "{ \"ProcessoMain\": \"MAIN\", \"AutoExec\": \"S\" }");
            var worker = new Worker();

            worker.StartAsync(CancellationToken.None);

            Assert.Throws<AggregateException>(() => worker.ExecuteTask.Wait(20000));
        }

        [Fact]
        public void ParadoPeloSistemaTerminaSemErro()
        {
            Preparar("N");
            var servico = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Base, "Resultado.Service")) { RedirectStandardOutput = true });
            // Reads stdout until a line contains "rodando". If the process exits first, ReadLine
            // returns null and Contains throws.
            while (!servico.StandardOutput.ReadLine().Contains("rodando")) { }

            // SIGTERM sent through kill acts as a stop from the system; exit code 0 is required.
            System.Diagnostics.Process.Start("kill", "-TERM " + servico.Id).WaitForExit();

            Assert.True(servico.WaitForExit(20000));
            Assert.Equal(0, servico.ExitCode);
        }

        [Fact]
        public void ExtractZipTrocaAPastaInteira()
        {
            var (pasta, _) = Preparar("N");
            // Creates a stray file in the target first, so the assertion proves that ExtractZip
            // leaves only the zip's one entry.
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "antigo.txt"), "");

            new Worker().ExtractZip(Path.Combine(Base, "lib", "publish.zip"), pasta);

            Assert.Equal(new[] { "Resultado.Informacoes.exe" }, Directory.GetFiles(pasta).Select(Path.GetFileName));
        }
    }
}
