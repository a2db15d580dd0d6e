/*
 * Checks how released results are queued and read back, against the database from Banco.Conexao.
 * InsereLaudoNaFilaService.InserirNaFila copies eligible rcl rows into fila_rcl_clickvita.
 * ProcessaLaudoServico.BuscarRCLS reads a batch of at most QuantidadeRegistros rows from that
 * queue and reserves the rows it returns. EnviarLaudoServico and ProcessaLaudoServico also read by
 * a date window. Each test seeds osm, smk and rcl with raw SQL, runs a service, and reads the
 * tables back through Banco.Linhas.
 */
using Resultado.TELBELOR.servico;

namespace Resultado.Tests
{
    public class FilaTests
    {
        [Fact]
        public void InserirNaFilaEnfileiraOsLiberadosEBuscarRclsReservaOs()
        {
            var conexao = Banco.Conexao();
            var smart = conexao.getInstacia();
            // Seeds order 1/100 with two items in status L and order 1/200 with one item in status
            // D. Only the two rows of order 100 are expected in the queue, so the D row is left
            // out.
            smart.Execute("INSERT INTO osm (osm_serie, osm_num, osm_str) VALUES (1, 100, 'S1'), (1, 200, 'S1')");
            smart.Execute("INSERT INTO smk (smk_cod, smk_tipo, smk_nome, smk_ind_web_laudo) VALUES ('HMG', 'S', 'Hemograma', 'S')");
            smart.Execute("INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod, rcl_tpcod, rcl_pac, rcl_stat, rcl_dthr_lib) VALUES " +
                          "(1, 100, 1, 'HMG', 'S', 7, 'L', '2026-12-01 10:00:00'), (1, 100, 2, 'HMG', 'S', 7, 'L', '2026-12-01 11:00:00'), " +
                          "(1, 200, 1, 'HMG', 'S', 8, 'D', '2026-12-01 12:00:00')");

            // All the seeded release times fall in December 2026, after the 2026-01-01 start
            // passed here.
            new InsereLaudoNaFilaService(conexao).InserirNaFila("01/01/2026", "2026-01-01 00:00:00", "N");

            var fila = Banco.Linhas(smart, "SELECT os_num, os_smm_num, status_fila FROM fila_rcl_clickvita ORDER BY os_num, os_smm_num");
            Assert.Equal(2, fila.Count);
            Assert.All(fila.Cast<System.Data.DataRow>(), r => Assert.Equal("100", r["os_num"].ToString()));

            // With QuantidadeRegistros = 1, each call returns at most one row. The two queued rows
            // therefore come back as one, then one, then none. The row taken first is the only one
            // in PRE_EM_PROCESSAMENTO, and its id matches the returned Id.
            var processa = new ProcessaLaudoServico(conexao) { QuantidadeRegistros = 1 };
            var lidos = processa.BuscarRCLS();

            Assert.Single(lidos);
            Assert.Equal("L", lidos[0].status_Rcl);
            var reservados = Banco.Linhas(smart, "SELECT id FROM fila_rcl_clickvita WHERE status_fila = 'PRE_EM_PROCESSAMENTO'");
            Assert.Single(reservados);
            Assert.Equal(lidos[0].Id, reservados[0]["id"].ToString());
            Assert.Single(processa.BuscarRCLS());
            Assert.Empty(processa.BuscarRCLS());
        }

        [Fact]
        public void DoisExamesNoMesmoItemFicamAmbosNaFila()
        {
            var conexao = Banco.Conexao();
            var smart = conexao.getInstacia();
            // HMG and GLI share order 1/100 item 1, so order and item alone do not tell them
            // apart; both are expected in the queue.
            smart.Execute("INSERT INTO osm (osm_serie, osm_num, osm_str) VALUES (1, 100, 'S1');" +
                          "INSERT INTO smk (smk_cod, smk_tipo, smk_nome, smk_ind_web_laudo) VALUES ('HMG', 'S', 'Hemograma', 'S'), ('GLI', 'S', 'Glicose', 'S');" +
                          "INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod, rcl_tpcod, rcl_pac, rcl_stat, rcl_dthr_lib) VALUES (1, 100, 1, 'HMG', 'S', 7, 'L', '2026-12-01 10:00:00'), (1, 100, 1, 'GLI', 'S', 7, 'L', '2026-12-01 10:00:00')");
            var fila = new InsereLaudoNaFilaService(conexao);
            string Ids() => string.Join(",", Banco.Linhas(smart, "SELECT id FROM fila_rcl_clickvita ORDER BY id").Cast<System.Data.DataRow>().Select(r => r[0]));

            fila.InserirNaFila("01/01/2026", "2026-01-01 00:00:00", "N");
            string ids = Ids();
            // A second InserirNaFila over the same rows must add nothing: the comma-joined id
            // list, two ids long, stays identical.
            fila.InserirNaFila("01/01/2026", "2026-01-01 00:00:00", "N");

            Assert.Equal(2, ids.Split(',').Length);
            Assert.Equal(ids, Ids());
        }

        [Fact]
        public void LeiturasPorJanelaDeDatasFiltramALiberacao()
        {
            var conexao = Banco.Conexao();
            var smart = conexao.getInstacia();
            // Item 1 was released on 2026-11-10 and item 2 on 2026-12-10. Only item 2 falls inside
            // the 2026-12-01 to 2026-12-31 window used below.
            smart.Execute("INSERT INTO osm (osm_serie, osm_num) VALUES (1, 100);" +
                          "INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_dthr_lib) VALUES (1, 100, 1, '2026-11-10 10:00'), (1, 100, 2, '2026-12-10 10:00');" +
                          "INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, status_fila) VALUES ('F1', 1, 100, 1, 'PENDENTE'), ('F2', 1, 100, 2, 'PENDENTE');" +
                          "INSERT INTO arquivos_integracao_clickvita (id_arquivo, os_serie, os_num, os_smm_num, status) VALUES ('A1', 1, 100, 1, 'PENDENTE_ENVIO'), ('A2', 1, 100, 2, 'PENDENTE_ENVIO')");

            // Both readers get the same window strings. Each must return only item 2: OsSmmNUm "2"
            // from the report reader and queue id F2 from the queue reader.
            var laudos = new EnviarLaudoServico(conexao, new SmartUtilService()) { QuantidadeRegistros = 10 }.BuscarLaudosDt("", "2026-12-01", "2026-12-31", "N");
            var fila = new ProcessaLaudoServico(conexao) { QuantidadeRegistros = 10 }.BuscarRCLSDt("2026-12-01", "2026-12-31", "N");

            Assert.Equal("2", Assert.Single(laudos).OsSmmNUm);
            Assert.Equal("F2", Assert.Single(fila).Id);
        }
    }
}
