/*
 * Unit tests that run the jobs through a Monitor fixture. The fixture's Smart connection seeds and
 * reads the database, its Envia, Processa and Laudo members run the code under test, and Contar
 * counts rows for a table-and-clause string. Most tests build a new Monitor, insert the rows they
 * need, make one call, and assert on the result or on row counts. Some tests change process-wide
 * state, such as the current culture, PATH and Constantes.PATHGERALAUDO. Two start real child
 * processes and rely on Unix paths and file modes.
 */
using System.Diagnostics;
using System.Globalization;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.servico;

namespace Resultado.Tests
{
    /// <summary>
    /// The rules the jobs rest on: holds, counters, settings, the payload and the generators.
    /// </summary>
    public class RegrasTests
    {
        /// <summary>
        /// Shared queue item for serie 1, OS 100, item 1; several tests seed rows with these same
        /// keys so the code under test finds them.
        /// </summary>
        private static readonly FilaEnvioClickvita Item = new FilaEnvioClickvita { OsSerie = "1", OsNum = "100", OsSmmNUm = "1", tipo = "BASE64" };

        [Fact]
        public void PendenciaDoItemSoComLinhaContada()
        {
            var monitor = new Monitor();
            // The cnv row is a literal SELECT with cnv_caixa_fatura set to 'B', so the check runs
            // with that value without reading a cnv table.
            var cnv = Banco.Linhas(monitor.Smart, "SELECT 'B' cnv_caixa_fatura")[0];

            // OS 300 must give false and the shared item's OS 100 true, matching the test name's
            // rule that only a counted line makes a hold.
            Assert.False(monitor.Envia.getPendenciaFinanceiraItensOsItem(cnv, new FilaEnvioClickvita { OsSerie = "1", OsNum = "300", OsSmmNUm = "1" }));
            Assert.True(monitor.Envia.getPendenciaFinanceiraItensOsItem(cnv, Item));
        }

        [Fact]
        public void SolicitantesSemPdfQuandoOLaudoNaoEstaLiberado()
        {
            var monitor = new Monitor();
            // Every smm row gets smm_mreq_1 = 'S' and the file is queued as PENDENTE_ENVIO, so the
            // exam has requesters but its report is not released.
            monitor.Smart.Execute("UPDATE smm SET smm_mreq_1 = 'S'; INSERT INTO arquivos_integracao_clickvita (id_arquivo, os_serie, os_num, os_smm_num, status) VALUES ('A1', 1, 100, 1, 'PENDENTE_ENVIO')");
            var medico = monitor.Envia.GetMedicosEBase64Exame("1", "100", "1");
            var paciente = Banco.Linhas(monitor.Smart, "SELECT pac_reg, pac_nome, pac_sexo, pac_email, pac_nasc, pac_numrg, pac_numcpf, pac_numrg_uf, pac_fone, pac_flag_social, pac_nome_social FROM pac WHERE pac_reg = 7")[0];

            var payload = monitor.Envia.getPayload("UNIT1", "1", "PIC", "PCC", "INST1", 1, "10/12/2026 08:00:00", "JVBERi0=", paciente, new List<System.Data.DataRow> { medico }, "P");

            // Exactly one requester is expected, and its data must stay null even though a base64
            // document was passed in.
            Assert.Null(Assert.Single(payload.information.reportsRequesters).data);
        }

        [Fact]
        public void NumeradorNovoParaOutraSerie()
        {
            var monitor = new Monitor();
            // Only series 0 has a TST row; series 1 must start a new counter at 1, while series 0
            // goes from 5 to 6.
            monitor.Smart.Execute("INSERT INTO cnt VALUES ('TST', 0, 5)");

            Assert.Equal(1, monitor.Envia.getNumeradorCntByTipo("TST", 1));
            Assert.Equal(6, monitor.Envia.getNumeradorCntByTipo("TST", 0));
        }

        [Fact]
        public void IniSemAChaveLeATabelaAntesDoPadrao()
        {
            var conexao = Banco.Conexao();
            conexao.getInstacia().Execute("INSERT INTO ini VALUES ('CLICKVITA', 'URL', 'http://tabela')");
            string arquivo = Path.GetTempFileName();
            // The file's CLICKVITA section has no URL key, so the value must come from the ini
            // table row and not from the default 'padrao'.
            File.WriteAllText(arquivo, "[CLICKVITA]\nOUTRA=1\n");

            Assert.Equal("http://tabela", new GetIniService(conexao).GetIniValue(arquivo, "CLICKVITA", "URL", "padrao"));
        }

        [Fact]
        public void OsSemLaudosGuardadosDaOPdfEmBranco()
        {
            var monitor = new Monitor();
            string pasta = Path.Combine(Path.GetTempPath(), "resultado-concat") + "/";
            // OS 999 has no stored reports, so both variants, with and without an item list, must
            // return a string as long as the blank PDF.
            int branco = Constantes.getPdfBase64EmBranco().Length;

            Assert.Equal(branco, monitor.Envia.getLaudosConcatenadosBase64("1", "999", pasta).Length);
            Assert.Equal(branco, monitor.Envia.getLaudosConcatenadosBase64Itens(new List<string>(), "1", "999", pasta).Length);
        }

        [Fact]
        public void GlcNoLimiteDeProcessosDevolveAOsParaPendente()
        {
            var monitor = new Monitor();
            monitor.Smart.Execute("INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, status, tipo) VALUES ('C1', 1, 100, '1', 'EM_PROCESSAMENTO', 'BASE64')");

            // The row starts as EM_PROCESSAMENTO and, per the test name, this call at the process
            // limit must set it back to PENDENTE.
            monitor.Processa.GeraLaudoIndividualQtdProcessosConcatenados(Item, 0, 20);

            Assert.Equal(1, monitor.Contar("arq_intconc_clickvita WHERE status = 'PENDENTE'"));
        }

        [Fact]
        public void GlcJuntaComDataDeHojeEmCulturaMesDia()
        {
            var monitor = new Monitor("N");
            monitor.Smart.Execute("INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, status, tipo) VALUES ('C1', 1, 100, '1', 'PENDENTE', 'BASE64')");
            // en-US makes the current culture month-first, and the assert checks that
            // dt_integracao still lands on today's date.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            int paralelos = 1;

            monitor.Processa.GeraLaudoIndividualConcatenadoJuntar(Item, 4, 20, ref paralelos);

            Assert.Equal(1, monitor.Contar("arq_intconc_clickvita WHERE status = 'PROCESSADO' AND CAST(dt_integracao AS date) = CURRENT_DATE"));
        }

        [Fact]
        public void GeradorComMuitaSaidaTermina()
        {
            var monitor = new Monitor();
            string gerador = Path.Combine(Path.GetTempPath(), "geralaudo-saida");
            // The script writes 300000 characters to standard output; the 30-second wait fails if
            // the generation call does not return with that much output.
            File.WriteAllText(gerador, "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' x\n");
            File.SetUnixFileMode(gerador, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string anterior = Constantes.PATHGERALAUDO;
            Constantes.PATHGERALAUDO = gerador;
            try
            {
                var geracao = Task.Run(() => monitor.Processa.GeraLaudoIndividual(new FilaRCLClickvita { Id = "F1", OsSerie = "1", OsNum = "100", OsSmmNUm = "1" }));
                Assert.True(geracao.Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                // The path is restored in finally because the static field is shared by every test
                // in the process.
                Constantes.PATHGERALAUDO = anterior;
            }
        }

        [Fact]
        public void LinhaSemProcessoOuDeOutroProgramaNaoDerrubaNemMata()
        {
            var monitor = new Monitor();
            // Puts the stubs folder first on PATH so commands the code runs are looked up there
            // before the system ones.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../../stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            string copia = Path.Combine(Path.GetTempPath(), "geralaudo");
            File.Copy("/bin/sleep", copia, true);
            // A copy of sleep named geralaudo runs beside a plain sleep, giving one process with
            // the generator's name and one from another program.
            var gerador = Process.Start(copia, "60");
            var outro = Process.Start("sleep", "60");
            try
            {
                string antigo = DateTime.Now.AddMinutes(-40).ToString("yyyy-MM-dd HH:mm:ss");
                // Both rows are 40 minutes old: F1 is in process with no process id, and F2 is in
                // error holding the plain sleep's id.
                monitor.Smart.Execute("INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, status_fila, dthr_insert, processo_id) VALUES " +
                    "('F1', 1, 100, 1, 'EM_PROCESSAMENTO', '" + antigo + "', NULL), ('F2', 1, 100, 2, 'ERRO', '" + antigo + "', '" + outro.Id + "')");

                monitor.Processa.LimparProcessosProcessandoSemParNaMemoria();
                Assert.Equal(1, monitor.Contar("fila_rcl_clickvita WHERE id = 'F1' AND status_fila = 'PENDENTE'"));
                // F1 is set back to EM_PROCESSAMENTO so the Envia cleanup is checked on its own
                // after the Processa one.
                monitor.Smart.Execute("UPDATE fila_rcl_clickvita SET status_fila = 'EM_PROCESSAMENTO' WHERE id = 'F1'");
                monitor.Envia.LimparProcessosProcessandoSemParNaMemoria();
                Assert.Equal(1, monitor.Contar("fila_rcl_clickvita WHERE id = 'F1' AND status_fila = 'PENDENTE'"));

                monitor.Laudo.AjustarProcessos(30, 4);
                // The plain sleep must still be running two seconds later, so AjustarProcessos
                // must not have killed it.
                Assert.False(outro.WaitForExit(2000));
            }
            finally
            {
                // Both children are killed in finally so they do not outlive the test, whatever
                // the asserts did.
                gerador.Kill();
                outro.Kill();
            }
        }
    }
}
