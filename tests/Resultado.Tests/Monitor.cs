/*
 * Sets up the Monitor pipeline over a fresh database for the tests in MonitorTests. The
 * constructor wires ProcessaLaudoServico, EnviarLaudoServico and InsereLaudoNaFilaService into a
 * LaudoService, all with batch size 50 and one shared DatasExecucao list. It also points the
 * generator paths at files in the working folder, calls Standins.IniciarPortal and seeds the order
 * data. Gerar, Montar and Concatenar run the stages in that order, each followed by
 * Standins.Esperar on table counts. Later stages read the rows that earlier ones wrote, so callers
 * must keep that sequence.
 */
using System.Diagnostics;
using PxLibrary.Dados;
using Resultado.Monitor.Service;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.servico;

namespace Resultado.Tests
{
    /// <summary>
    /// Joins the Monitor's services as Worker does, seeds two orders (1/100 with two items,
    /// 1/200 with one) and starts the portal stand-in on the port the INI names.
    /// </summary>
    public class Monitor
    {
        /// <summary>
        /// Each Monitor opens its own Banco.Conexao. Smart calls getInstacia on it at every access.
        /// </summary>
        public readonly ConexaoDB Conexao = Banco.Conexao();
        public Smart Smart => Conexao.getInstacia();
        public readonly ProcessaLaudoServico Processa;
        public readonly EnviarLaudoServico Envia;
        public readonly InsereLaudoNaFilaService Fila;
        public readonly LaudoService Laudo;
        /// <summary>
        /// Both URLs point to the loopback port 5598 that Montar and the send tests pass to
        /// LaudoService.
        /// </summary>
        public const string UrlReq = "http://127.0.0.1:5598/request";
        public const string UrlExame = "http://127.0.0.1:5598/exam";

        public Monitor(string concatenar = "S")
        {
            // Constantes fields are static, so these paths apply to every service in the test
            // process. The copy makes geralaudoConcatenar.exe the same file as geralaudo and
            // overwrites it each time.
            Constantes.PATHGERALAUDO = Path.GetFullPath("geralaudo");
            Constantes.PATHGERALAUDOCONCATENAR = Path.GetFullPath("geralaudoConcatenar.exe");
            File.Copy(Constantes.PATHGERALAUDO, Constantes.PATHGERALAUDOCONCATENAR, true);
            // One list instance is handed to all four services, so its Inicial of 2026-01-01
            // 00:00:00 is the same for each.
            var datas = new List<DatasExecucao> { new DatasExecucao { Inicial = "2026-01-01 00:00:00" } };
            Processa = new ProcessaLaudoServico(Conexao) { QuantidadeRegistros = 50, datasExecucao = datas };
            Envia = new EnviarLaudoServico(Conexao, new SmartUtilService()) { QuantidadeRegistros = 50, datasExecucao = datas, LimparRegistroarquivos_integracao_clickvita = "N" };
            Fila = new InsereLaudoNaFilaService(Conexao) { QuantidadeRegistros = 50, datasExecucao = datas };
            Laudo = new LaudoService(Processa, Envia, Fila) { QuantidadeRegistros = 50, datasExecucao = datas, ConcatenarLaudoGeralaudo = concatenar };
            Standins.IniciarPortal();
            // Order 100 has HMG and GLI for patient 7, and order 200 has HMG for patient 8, all in
            // status L on 2026-12-10. These three rcl rows across two orders give the counts 3 and
            // 2 waited on below.
            Smart.Execute(@"
INSERT INTO osm (osm_serie, osm_num, osm_str, osm_dthr, osm_cnv, osm_pln_cod, osm_mreq) VALUES (1, 100, 'S1', '2026-12-10 08:00', 'PART', '', 'M1'), (1, 200, 'S1', '2026-12-10 09:00', 'PART', '', 'M1');
INSERT INTO smk (smk_cod, smk_tipo, smk_nome, smk_cod_tuss, smk_ind_web_laudo, smk_ind_sigiloso) VALUES ('HMG', 'S', 'Hemograma', '40304361', 'S', 'N'), ('GLI', 'S', 'Glicose', '40302040', 'S', 'N');
INSERT INTO pac (pac_reg, pac_nome, pac_sexo, pac_nasc) VALUES (7, 'Maria Silva', 'F', '1980-05-01'), (8, 'Joao Souza', 'M', '1975-03-02');
INSERT INTO smm (smm_osm_serie, smm_osm, smm_num, smm_cod, smm_tpcod, smm_exec, smm_sfat, smm_vlr) VALUES (1,100,1,'HMG','S','N','F',0),(1,100,2,'GLI','S','N','F',0),(1,200,1,'HMG','S','N','F',0);
INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod, rcl_tpcod, rcl_pac, rcl_stat, rcl_dthr, rcl_dthr_lib, rcl_dthr_atual) VALUES
 (1,100,1,'HMG','S',7,'L','2026-12-10 10:00','2026-12-10 11:00','2026-12-10 11:00'),(1,100,2,'GLI','S',7,'L','2026-12-10 10:00','2026-12-10 11:30','2026-12-10 11:30'),
 (1,200,1,'HMG','S',8,'L','2026-12-10 10:00','2026-12-10 12:00','2026-12-10 12:00');
INSERT INTO str VALUES ('S1', 'S1', 'E1');
INSERT INTO gcc VALUES ('G1', 'S1', 'S');
INSERT INTO config_integra_bcs VALUES ('G1', 'UNIT1', 'INST1', 'AB');
INSERT INTO cnv VALUES ('PART', 'Particular', 'N');
INSERT INTO psv VALUES ('M1', 'Dr. Carlos', '1133334444', 'carlos@example.com', '12345', 'SP');");
        }

        public int Contar(string sql)
        {
            // sql is appended after FROM, so callers pass a table name with an optional WHERE. The
            // first cell of the result is parsed as an int.
            return int.Parse(Banco.Linhas(Smart, "SELECT count(*) FROM " + sql)[0][0].ToString());
        }

        /// <summary>GL: the queue, the generator and the stored PDFs.</summary>
        public void Gerar()
        {
            Laudo.GerarLaudo("", "2026-01-01", 4, 20, "N");
            // The expected three rows are one stored file per seeded rcl row.
            Standins.Esperar(() => Contar("arquivos_integracao_clickvita WHERE status = 'PENDENTE_ENVIO' AND arquivo LIKE 'JVBER%'") == 3);
        }

        /// <summary>ML: the portal payloads of each order.</summary>
        public void Montar(int paralelos = 4)
        {
            Laudo.IntegrarLaudo(UrlReq, UrlExame, "", 20, paralelos);
            // Montar is done when no file row is left in a PROCESSANDO or AGD_PROCESSAMENTO status
            // and both orders have their HEAD row.
            Standins.Esperar(() => Contar("arquivos_integracao_clickvita WHERE status IN ('PROCESSANDO(1)', 'PROCESSANDO(2)', 'PROCESSANDO(3)', 'AGD_PROCESSAMENTO')") == 0
                && Contar("arq_intconc_clickvita WHERE tipo = 'HEAD'") == 2);
        }

        /// <summary>GLC: one merged PDF per order.</summary>
        public void Concatenar(int paralelos = 4)
        {
            Laudo.GerarLaudosConcatenados(20, paralelos);
            // Waits for two BASE64 rows in PROCESSADO, one per order.
            Standins.Esperar(() => Contar("arq_intconc_clickvita WHERE tipo = 'BASE64' AND status = 'PROCESSADO' AND arquivo LIKE 'JVBER%'") == 2);
        }
    }
}
