/*
 * Runs the built Resultado.Monitor executable from the working folder with a mode argument, then
 * checks the database rows and log files it leaves behind. Rodar sets LANG to pt_BR.UTF-8 for the
 * child and reads all of stdout before waiting on it. It requires the process to exit with code 0
 * within 60 seconds and returns the output text. One test instead starts the program with no
 * argument, waits for it to report that it is running, and stops it with SIGTERM. The reset-table
 * test depends on the order of its mode calls, because each mode acts on the rows the previous one
 * left.
 */
using System.Diagnostics;

namespace Resultado.Tests
{
    /// <summary>The modes that run once and exit, through the built Resultado.Monitor.</summary>
    public class MonitorProgramaTests
    {
        private static string Rodar(string modo)
        {
            var inicio = new ProcessStartInfo(Path.GetFullPath("Resultado.Monitor"), modo) { UseShellExecute = false, RedirectStandardOutput = true };
            inicio.Environment["LANG"] = "pt_BR.UTF-8";
            using var processo = Process.Start(inicio);
            // Reads stdout to the end before WaitForExit, so the child cannot block on a full
            // output pipe while the test waits.
            string saida = processo.StandardOutput.ReadToEnd();
            Assert.True(processo.WaitForExit(60000));
            Assert.Equal(0, processo.ExitCode);
            return saida;
        }

        [Fact]
        public void IniDevolveOsRegistrosPresosAFila()
        {
            var smart = Banco.Conexao().getInstacia();
            // Seeds one row of each kind. Queue row F1 is in ERRO and F2 in PROCESSADO, file row
            // A1 is in COMUNICANDO(1) and A2 in FINALIZADO, and there is one merged row, C1. INI
            // is expected to return F1 to PENDENTE and A1 to PENDENTE_ENVIO, leave the finished
            // rows alone, and empty arq_intconc_clickvita.
            smart.Execute("INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, status_fila) VALUES ('F1', 1, 1, 1, 'ERRO'), ('F2', 1, 1, 2, 'PROCESSADO');" +
                          "INSERT INTO arquivos_integracao_clickvita (id_arquivo, os_serie, os_num, os_smm_num, status) VALUES ('A1', 1, 1, 1, 'COMUNICANDO(1)'), ('A2', 1, 1, 2, 'FINALIZADO');" +
                          "INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, status) VALUES ('C1', 1, 1, 'PROCESSADO')");

            Rodar("INI");

            Assert.Equal("PENDENTE PROCESSADO", string.Join(" ", Banco.Linhas(smart, "SELECT status_fila FROM fila_rcl_clickvita ORDER BY id").Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Equal("PENDENTE_ENVIO FINALIZADO", string.Join(" ", Banco.Linhas(smart, "SELECT status FROM arquivos_integracao_clickvita ORDER BY id_arquivo").Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Empty(Banco.Linhas(smart, "SELECT 1 FROM arq_intconc_clickvita"));
        }

        [Fact]
        public void SemArgumentoIniciaRodaOFluxoEParaSemErro()
        {
            // Called only to prepare the database before the program starts.
            Banco.Conexao();
            var inicio = new ProcessStartInfo(Path.GetFullPath("Resultado.Monitor")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            inicio.Environment["LANG"] = "pt_BR.UTF-8";
            using var processo = Process.Start(inicio);
            string linha;
            // Stops at the first line containing "Worker rodando" or at end of stream. A null line
            // means the program exited first, which NotNull then reports.
            while ((linha = processo.StandardOutput.ReadLine()) != null && !linha.Contains("Worker rodando")) { }
            Assert.NotNull(linha);
            Thread.Sleep(3000);

            Process.Start("kill", "-TERM " + processo.Id).WaitForExit();
            // Drains the rest of stdout after the signal, so the process cannot block on a full
            // pipe while it shuts down.
            processo.StandardOutput.ReadToEnd();

            Assert.True(processo.WaitForExit(60000));
            Assert.Equal(0, processo.ExitCode);
            Assert.DoesNotContain("Unhandled exception", processo.StandardError.ReadToEnd());
        }

        [Fact]
        public void CrfContaAsFilasNoConsoleENosArquivos()
        {
            var smart = Banco.Conexao().getInstacia();
            // The two pending file rows differ only in the year of their item's release, 2026 or
            // 2025. Every number printed is still expected to be 1.
            smart.Execute("INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_dthr_lib) VALUES (1, 1, 1, '2026-12-10 10:00'), (1, 1, 2, '2025-12-10 10:00');" +
                          "INSERT INTO arquivos_integracao_clickvita (id_arquivo, os_serie, os_num, os_smm_num, status) VALUES ('A1', 1, 1, 1, 'PENDENTE_ENVIO'), ('A2', 1, 1, 2, 'PENDENTE_ENVIO');" +
                          "INSERT INTO arq_rein_int VALUES ('outro', '')");
            // Deleted first so that Single can require exactly one log line from this run, ending
            // in @1.
            File.Delete("log_quantidade_registros.txt");

            string saida = Rodar("CRF");

            Assert.Equal(new[] { "1", "1", "1" }, saida.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l.All(char.IsDigit)));
            Assert.EndsWith("@1", File.ReadAllLines("log_quantidade_registros.txt").Single());
            // CRF must also record this machine's name in arq_host_int.
            Assert.Equal(Environment.MachineName, Banco.Linhas(smart, "SELECT hostname FROM arq_host_int")[0][0]);
        }

        [Fact]
        public void ModosDaTabelaDeResetMarcamOHost()
        {
            var smart = Banco.Conexao().getInstacia();
            // Deleted first so that the two CROK runs below leave exactly two lines.
            File.Delete("log_registros_filareset_ok.txt");

            // After IFRM and then IFR, this host's row in arq_rein_int must have tipo MAIN.
            Rodar("IFRM");
            Rodar("IFR");
            Assert.Equal("MAIN", Banco.Linhas(smart, "SELECT tipo FROM arq_rein_int WHERE hostname = '" + Environment.MachineName + "'").Cast<System.Data.DataRow>().Single()[0]);
            // ROK sets tipo to OK and the first CROK runs with that row present. RFR then empties
            // the table and the second CROK runs against the empty table. The log must end up as
            // NOK then OK.
            Rodar("ROK");
            Assert.Equal("OK", Banco.Linhas(smart, "SELECT tipo FROM arq_rein_int")[0][0]);
            Rodar("CROK");
            Rodar("RFR");
            Assert.Empty(Banco.Linhas(smart, "SELECT 1 FROM arq_rein_int"));
            Rodar("CROK");
            Assert.Equal(new[] { "NOK", "OK" }, File.ReadAllLines("log_registros_filareset_ok.txt"));
        }
    }
}
