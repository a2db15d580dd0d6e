/*
 * Runs the Monitor stages end to end and checks the table states and the files the portal on port
 * 5598 saves under Standins.Recebidos. Each test builds a fresh Monitor, so it starts with the
 * seeded orders 100 and 200. It then runs some of Gerar, Montar and Concatenar, in that order
 * because each stage reads rows the previous one wrote, followed by LaudoService send or reset
 * methods. Received files are filtered by write time against a moment taken just before the send,
 * minus one second, so payloads left by earlier tests are not counted.
 */
using System.Data;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf.IO;
using Resultado.TELBELOR.Entidade;

namespace Resultado.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void GlGeraOPdfDeCadaItemEFechaAFila()
        {
            var monitor = new Monitor();
            monitor.Gerar();

            // The expected three is one queue row and one concluded log_gl row per seeded rcl row.
            Assert.Equal(3, monitor.Contar("fila_rcl_clickvita WHERE status_fila = 'PROCESSADO'"));
            Assert.Equal(3, monitor.Contar("log_gl WHERE log_gl_concluido = 1"));
        }

        [Fact]
        public void MlMontaCabecalhoBase64EExamesPorOs()
        {
            var monitor = new Monitor();
            monitor.Gerar();
            monitor.Montar();

            var linhas = Banco.Linhas(monitor.Smart, "SELECT tipo, count(*) total FROM arq_intconc_clickvita WHERE os_num = 100 GROUP BY tipo ORDER BY tipo");
            // Order 100 has two items, so it has one HEAD, one BASE64 and one EXAM per item. ORDER
            // BY tipo joins these as "BASE64:1 EXAM:2 HEAD:1".
            Assert.Equal("BASE64:1 EXAM:2 HEAD:1", string.Join(" ", linhas.Cast<DataRow>().Select(r => r["tipo"] + ":" + r["total"])));
            // All three file rows must be in CONCATENANDOLAUDOS, with an item id that starts with
            // the INST1 and UNIT1 from config_integra_bcs, institution first.
            Assert.Equal(3, monitor.Contar("arquivos_integracao_clickvita WHERE status = 'CONCATENANDOLAUDOS' AND id_integracao_item LIKE 'SMART_INST1_UNIT1_%'"));
            // The order's protocol password must be UNIT1 followed by exactly eight digits.
            Assert.Matches("^UNIT1[0-9]{8}$", Banco.Linhas(monitor.Smart, "SELECT osm_click_prot_senha FROM osm WHERE osm_num = 100")[0][0].ToString());
            // The release status L of order 200's rcl row must be carried into exams[0].status of
            // its EXAM payload.
            var exame = JObject.Parse(Exame(monitor, 200, "1"));
            Assert.Equal("L", (string)exame.SelectToken("exams[0].status"));
        }

        [Fact]
        public void MlRetemOPdfNasPendencias()
        {
            var monitor = new Monitor();
            // Adds orders 300 and 400, each of whose items has a file row already in
            // PENDENTE_ENVIO, so IntegrarLaudo can run without Gerar. Their rows differ from the
            // base seed in cnv, smk flags, rcl_conclusao, mte and dll/edl.
            monitor.Smart.Execute(@"
INSERT INTO osm (osm_serie, osm_num, osm_str, osm_dthr, osm_cnv, osm_pln_cod) VALUES (1, 300, 'S1', '2026-12-10 08:00', 'CX', ''), (1, 400, 'S1', '2026-12-10 08:00', 'PART', '');
INSERT INTO cnv VALUES ('CX', 'Caixa', 'C');
INSERT INTO smk (smk_cod, smk_tipo, smk_nome, smk_ind_web_laudo, smk_ind_sigiloso) VALUES ('HIV', 'S', 'HIV', 'S', 'S'), ('PSA', 'S', 'PSA', 'C', 'N'), ('TSH', 'S', 'TSH', 'S', 'N');
INSERT INTO mte VALUES (1, 9, 'A', 'N');
INSERT INTO smm (smm_osm_serie, smm_osm, smm_num, smm_cod, smm_tpcod, smm_exec, smm_mte_serie, smm_mte_seq) VALUES (1,300,1,'HMG','S','N',1,9),(1,400,1,'HIV','S','N',null,null),(1,400,2,'PSA','S','N',null,null),(1,400,3,'TSH','S','N',null,null);
INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod, rcl_tpcod, rcl_pac, rcl_stat, rcl_conclusao, rcl_dthr_lib) VALUES
 (1,300,1,'HMG','S',7,'L','N','2026-12-10 11:00'),(1,400,1,'HIV','S',8,'L','N','2026-12-10 11:00'),(1,400,2,'PSA','S',8,'L','A','2026-12-10 11:00'),(1,400,3,'TSH','S',8,'L','N','2026-12-10 11:00');
INSERT INTO dll VALUES (1, 400, 3, 'QUA', '2026-12-10 11:00');
INSERT INTO edl VALUES ('QUA', 'C', 'N');
INSERT INTO arquivos_integracao_clickvita (id_arquivo, os_serie, os_num, os_smm_num, rcl_cod, rcl_tpcod, os_str, pac, status, arquivo) VALUES
 ('A3001', 1, 300, 1, 'HMG', 'S', 'S1', 7, 'PENDENTE_ENVIO', 'JVBERi0='), ('A4001', 1, 400, 1, 'HIV', 'S', 'S1', 8, 'PENDENTE_ENVIO', 'JVBERi0='),
 ('A4002', 1, 400, 2, 'PSA', 'S', 'S1', 8, 'PENDENTE_ENVIO', 'JVBERi0='), ('A4003', 1, 400, 3, 'TSH', 'S', 'S1', 8, 'PENDENTE_ENVIO', 'JVBERi0=');");

            monitor.Laudo.IntegrarLaudo(Monitor.UrlReq, Monitor.UrlExame, "", 20, 4);
            // Waits for four EXAM rows, one per added item.
            Standins.Esperar(() => monitor.Contar("arq_intconc_clickvita WHERE tipo = 'EXAM'") == 4);

            string branco = Resultado.TELBELOR.Modelos.Constantes.getPdfBase64EmBranco();
            foreach (var (os, item) in new[] { (300, "1"), (400, "1"), (400, "2"), (400, "3") })
            {
                var exame = JObject.Parse(Exame(monitor, os, item));
                // Each of the four items must carry status DU and report data of the same length
                // as Constantes.getPdfBase64EmBranco.
                Assert.Equal("DU", (string)exame.SelectToken("exams[0].status"));
                Assert.Equal(branco.Length, ((string)exame.SelectToken("exams[0].information.report.data")).Length);
            }
        }

        [Theory]
        [InlineData("S")]
        [InlineData("N")]
        public void GlcJuntaOsLaudosDaOsNumPdf(string concatenar)
        {
            var monitor = new Monitor(concatenar);
            monitor.Gerar();
            monitor.Montar();
            monitor.Concatenar();

            var base64 = Banco.Linhas(monitor.Smart, "SELECT arquivo FROM arq_intconc_clickvita WHERE os_num = 100 AND tipo = 'BASE64'")[0][0].ToString();
            // Convert.FromBase64String throws if the stored text is not valid base64. PdfReader
            // then needs a readable PDF to count the pages.
            using var pdf = PdfReader.Open(new MemoryStream(Convert.FromBase64String(base64)), PdfDocumentOpenMode.Import);
            Assert.Equal(2, pdf.PageCount);
        }

        [Fact]
        public void IlEnviaCabecalhoEExamesAoPortalEFinaliza()
        {
            var monitor = new Monitor();
            monitor.Gerar();
            monitor.Montar();
            monitor.Concatenar();
            var antes = DateTime.Now;

            // After the send, every file row must be FINALIZADO and arq_intconc_clickvita must be
            // empty. The portal must have saved two request files, one per order, and three exam
            // files, one per item, all with status 200.
            monitor.Laudo.EnviarLaudos(Monitor.UrlReq, Monitor.UrlExame, "N", 4);
            Standins.Esperar(() => monitor.Contar("arquivos_integracao_clickvita WHERE status = 'FINALIZADO'") == 3);

            Assert.Equal(0, monitor.Contar("arq_intconc_clickvita"));
            var recebidos = Directory.GetFiles(Standins.Recebidos).Where(f => File.GetLastWriteTime(f) >= antes.AddSeconds(-1)).ToList();
            Assert.Equal(2, recebidos.Count(f => f.EndsWith("-request-200.json")));
            Assert.Equal(3, recebidos.Count(f => f.EndsWith("-exam-200.json")));
        }

        [Fact]
        public void UmProcessoParaleloPorVezNaoTrava()
        {
            var monitor = new Monitor("N");
            monitor.Gerar();
            // Each stage runs on a task with a 90-second limit, so a hang with only one parallel
            // worker fails the assertion instead of stalling the test run.
            bool Termina(Action passo) => Task.Run(passo).Wait(TimeSpan.FromSeconds(90));

            Assert.True(Termina(() => monitor.Montar(1)));
            Assert.True(Termina(() => monitor.Concatenar(1)));
            Assert.True(Termina(() => monitor.Laudo.EnviarLaudos(Monitor.UrlReq, Monitor.UrlExame, "N", 1)));
            Standins.Esperar(() => monitor.Contar("arquivos_integracao_clickvita WHERE status = 'FINALIZADO'") == 3);
            Thread.Sleep(1100); // the portal's files of these sends stay out of the next test's one-second window
            // Adds two merged rows already in PROCESSADO, so that
            // MatarProcessosAltoTempoProcessamento, run with one parallel worker, has rows to go
            // through.
            monitor.Smart.Execute("INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, status, tipo) VALUES ('C1', 1, 100, '1', 'PROCESSADO', 'BASE64'), ('C2', 1, 200, '1', 'PROCESSADO', 'BASE64')");
            Assert.True(Termina(() => monitor.Laudo.MatarProcessosAltoTempoProcessamento(20, 1)));
        }

        [Fact]
        public void IlGuardaOErroDoPortal()
        {
            var monitor = new Monitor();
            // Patient 8, the patient on order 200, gets an empty name. Order 100's two items must
            // still finish, while order 200's file row must store the portal's message after
            // ERRO_ENVIOH.
            monitor.Smart.Execute("UPDATE pac SET pac_nome = '' WHERE pac_reg = 8");
            monitor.Gerar();
            monitor.Montar();
            monitor.Concatenar();

            monitor.Laudo.EnviarLaudos(Monitor.UrlReq, Monitor.UrlExame, "N", 4);
            Standins.Esperar(() => monitor.Contar("arquivos_integracao_clickvita WHERE status = 'FINALIZADO'") == 2);

            Standins.Esperar(() => monitor.Contar("arquivos_integracao_clickvita WHERE os_num = 200 AND status = 'ERRO_ENVIOH:header.patient.name is required'") == 1);
        }

        [Fact]
        public void ElaReenfileiraOsLaudosAlterados()
        {
            var monitor = new Monitor();
            monitor.Gerar();
            monitor.Montar();
            // Montar must leave one arq_integrados_clickvita row per item, three in all.
            Assert.Equal(3, monitor.Contar("arq_integrados_clickvita"));
            // Only order 200's release time changes, so IntegrarLaudoEnviadosAlterados must
            // requeue just that item as PENDENTE and remove its arq_integrados_clickvita row.
            monitor.Smart.Execute("UPDATE rcl SET rcl_dthr_lib = '2026-12-11 09:00' WHERE rcl_osm = 200");

            monitor.Laudo.IntegrarLaudoEnviadosAlterados("2026-01-01 00:00:00");

            Assert.Equal(1, monitor.Contar("fila_rcl_clickvita WHERE status_fila = 'PENDENTE'"));
            Assert.Equal(1, monitor.Contar("fila_rcl_clickvita WHERE status_fila = 'PENDENTE' AND os_num = 200"));
            Assert.Equal(0, monitor.Contar("arq_integrados_clickvita WHERE os_num = 200"));
        }

        [Fact]
        public void ElaValidaCadaMotivoDeReenvio()
        {
            var monitor = new Monitor();
            monitor.Gerar();
            monitor.Montar();
            var item = monitor.Envia.BuscarLaudosEnviadosAlterados("2026-01-01 00:00:00").First(i => i.OsNum == "100" && i.OsSmmNUm == "1");

            // For an unchanged item the check returns false; once rcl_ret_num is set on that item,
            // it returns true.
            Assert.False(monitor.Laudo.ValidaRegistroAntesReenviar(item, ""));
            monitor.Smart.Execute("UPDATE rcl SET rcl_ret_num = 1 WHERE rcl_osm = 100 AND rcl_smm = 1");
            Assert.True(monitor.Laudo.ValidaRegistroAntesReenviar(item, ""));
        }

        [Fact]
        public void AseEnviaOStatusDoDiaEAvancaAData()
        {
            var monitor = new Monitor();
            // Sets the stored last status date to 01/12/2026. The run must then report that day
            // and advance the stored date to 2026-12-02.
            Resultado.Monitor.Service.LaudoService.AddOrUpdateAppSettings("UltimaDataExecucaoStatusIntClickVita", "01/12/2026");
            // Order 100 on the day: one exam cancelled before release, one sent back to P.
            monitor.Smart.Execute("UPDATE rcl SET rcl_stat = 'A', rcl_dthr_lib = NULL, rcl_dthr_atual = '2026-12-01 10:00' WHERE rcl_osm = 100 AND rcl_smm = 1;" +
                "UPDATE rcl SET rcl_stat = 'P', rcl_dthr_atual = '2026-12-01 11:00' WHERE rcl_osm = 100 AND rcl_smm = 2");
            var antes = DateTime.Now;

            // Both items of order 100 must land in rcl_status_clickvita with their new status, A
            // and P. Both file rows must become FINALIZADO(2), and exactly one request file must
            // reach the portal.
            monitor.Laudo.AtualizaStatusExame("", 4, 20, "N", Monitor.UrlReq, Monitor.UrlExame, "N");

            var controle = Banco.Linhas(monitor.Smart, "SELECT rcl_c_osm_num, rcl_c_smm_num, rcl_c_rcl_stat FROM rcl_status_clickvita ORDER BY rcl_c_smm_num");
            Assert.Equal("100 1 A|100 2 P", string.Join("|", controle.Cast<DataRow>().Select(r => r[0] + " " + r[1] + " " + r[2])));
            Assert.Equal(2, monitor.Contar("arquivos_integracao_clickvita WHERE status = 'FINALIZADO(2)'"));
            var recebidos = Directory.GetFiles(Standins.Recebidos).Where(f => File.GetLastWriteTime(f) >= antes.AddSeconds(-1)).ToList();
            Assert.Single(recebidos, f => f.EndsWith("-request-200.json"));
            Assert.Equal("2026-12-02", monitor.Laudo.BuscaUltimaDataExecStatusExame());
        }

        [Fact]
        public void MglEMpatpMatamOGeradorAntigoEDevolvemALinha()
        {
            var monitor = new Monitor();
            string copia = Path.Combine(Path.GetTempPath(), "geralaudo");
            // /bin/sleep is copied under the name geralaudo, so the started process has the same
            // name that is passed to the reset below.
            File.Copy("/bin/sleep", copia, true);
            foreach (bool mgl in new[] { true, false })
            {
                var processo = Process.Start(copia, "60");
                // The queue row stores the sleep's pid in processo_id, so the reset can find and
                // end it.
                monitor.Smart.Execute("DELETE FROM fila_rcl_clickvita; INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, status_fila, processo_id) VALUES ('F1', 1, 100, 1, 'EM_PROCESSAMENTO', '" + processo.Id + "')");
                // Sleeping just over a second, with the time limit passed as 0, puts the row past
                // the limit.
                Thread.Sleep(1100);

                if (mgl)
                {
                    monitor.Laudo.ResetarStatusLaudosComTempoAltoProcessamentoProcessIdNew("geralaudo", 0);
                }
                else
                {
                    // The stubs/bin folder is put at the front of PATH for the rest of this test
                    // process, so any command started by name is looked up there first.
                    Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../../stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
                    monitor.Laudo.AjustarProcessos(0, 4);
                }

                // Both passes, by process name and through AjustarProcessos, must end the sleep
                // within 10 seconds and return the row to PENDENTE.
                Assert.True(processo.WaitForExit(10000));
                Assert.Equal(1, monitor.Contar("fila_rcl_clickvita WHERE status_fila = 'PENDENTE'"));
            }
        }

        [Fact]
        public void ResetsDevolvemOsErrosEOsPresosHaMaisDoLimite()
        {
            var monitor = new Monitor();
            // Rows are 40 and 5 minutes old against a 30-minute limit. The ERRO rows return even
            // though they are recent, the old stuck rows return, and F3 and A3 keep their status.
            string antigo = DateTime.Now.AddMinutes(-40).ToString("yyyy-MM-dd HH:mm:ss"), recente = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss");
            monitor.Smart.Execute("DELETE FROM fila_rcl_clickvita; INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, status_fila, dthr_insert) VALUES " +
                "('F1', 1, 1, 1, 'ERRO', '" + recente + "'), ('F2', 1, 2, 1, 'EM_PROCESSAMENTO', '" + antigo + "'), ('F3', 1, 3, 1, 'EM_PROCESSAMENTO', '" + recente + "');" +
                "INSERT INTO arquivos_integracao_clickvita (id_arquivo, os_serie, os_num, os_smm_num, status, dt_reg) VALUES " +
                "('A1', 1, 1, 1, 'ERRO', '" + recente + "'), ('A2', 1, 2, 1, 'COMUNICANDO(1)', '" + antigo + "'), ('A3', 1, 3, 1, 'COMUNICANDO(1)', '" + recente + "')");

            monitor.Laudo.ResetarFilaRcl(30);
            monitor.Laudo.ResetarArquivosIntegracao(30);

            Assert.Equal("PENDENTE PENDENTE EM_PROCESSAMENTO", string.Join(" ", Banco.Linhas(monitor.Smart, "SELECT status_fila FROM fila_rcl_clickvita ORDER BY id").Cast<DataRow>().Select(r => r[0])));
            Assert.Equal("PENDENTE_ENVIO PENDENTE_ENVIO COMUNICANDO(1)", string.Join(" ", Banco.Linhas(monitor.Smart, "SELECT status FROM arquivos_integracao_clickvita ORDER BY id_arquivo").Cast<DataRow>().Select(r => r[0])));
        }

        private static string Exame(Monitor monitor, int os, string item)
        {
            // The item is compared as the string stored in os_smm_nums. The stored arquivo is
            // decoded from base64 and then read as UTF-8 JSON.
            var arquivo = Banco.Linhas(monitor.Smart, "SELECT arquivo FROM arq_intconc_clickvita WHERE tipo = 'EXAM' AND os_num = " + os + " AND os_smm_nums = '" + item + "'")[0][0].ToString();
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(arquivo));
        }
    }
}
