using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Resultado.Tests
{
    public class ApiTests
    {
        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        private static string Valor(PxLibrary.Dados.Smart smart, string sql) => Banco.Linhas(smart, sql)[0][0].ToString();

        private static readonly string Hangfire = "Host=127.0.0.1;Port=" + (Environment.GetEnvironmentVariable("RESULTADO_PGPORT") ?? "55432") + ";Database=hangfire;Username=smart;Password=smart";

        [Fact]
        public void EndpointsDoWebService()
        {
            var smart = Banco.Conexao().getInstacia();
            smart.Execute("INSERT INTO config_integra_bcs VALUES ('G1', 'UNIT1', 'INST1', 'AB');" +
                          "INSERT INTO smm (smm_osm_serie, smm_osm, smm_num, smm_tpcod, smm_exec) VALUES (1, 100, 1, 'S', 'N');" +
                          "INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod, rcl_tpcod, rcl_stat) VALUES (1, 100, 1, 'HMG', 'S', 'L');" +
                          "INSERT INTO arquivos_integracao_clickvita (id_arquivo, id_integracao, id_integracao_item, os_serie, os_num, os_smm_num, rcl_cod, rcl_tpcod, status) VALUES ('A1', '123', 'ITEM1', 1, 100, 1, 'HMG', 'S', 'FINALIZADO');" +
                          "INSERT INTO fila_rcl_clickvita (id, os_serie, os_num, os_smm_num, status_fila) VALUES ('F1', 1, 100, 1, 'PROCESSADO');" +
                          "INSERT INTO arq_intconc_clickvita (id, os_serie, os_num, os_smm_nums, status) VALUES ('C1', 1, 100, '1', 'PROCESSADO')");
            using var api = new Api("{\"ExecutarApenasWebService\": \"S\"}");
            var cliente = api.Cliente;

            Assert.Equal("Estou funcionando.", cliente.GetStringAsync("/status-api").Result);
            Assert.Equal("Versão: 02.00.00", cliente.GetStringAsync("/status-api/versao").Result);

            var recusado = cliente.PostAsync("/autenticar", Json("{\"client_id\":\"INST1\",\"client_secret\":\"UNIT1\",\"role\":\"outro\"}")).Result;
            Assert.Equal(HttpStatusCode.NotFound, recusado.StatusCode);
            Assert.Equal("Dados de autenticação inválidos!", recusado.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, cliente.PostAsync("/autenticar", Json("{\"client_id\":\"INST1\",\"client_secret\":\"X\",\"role\":\"integracaoTorteTo\"}")).Result.StatusCode);
            var autenticado = JObject.Parse(cliente.PostAsync("/autenticar", Json("{\"client_id\":\"INST1\",\"client_secret\":\"UNIT1\",\"role\":\"integracaoTorteTo\"}")).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("Bearer", (string)autenticado["token_type"]);

            var status = Json("{\"id\":123,\"item_id\":\"ITEM1\",\"status\":\"E\"}");
            Assert.Equal(HttpStatusCode.Unauthorized, cliente.PostAsync("/atualizar-status/laudo", status).Result.StatusCode);
            cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.Token("outro"));
            Assert.Equal(HttpStatusCode.Forbidden, cliente.PostAsync("/atualizar-status/laudo", status).Result.StatusCode);
            cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)autenticado["access_token"]);
            Assert.StartsWith("Dados recebidos", cliente.PostAsync("/atualizar-status/laudo", status).Result.Content.ReadAsStringAsync().Result);
            Standins.Esperar(() => Banco.Linhas(smart, "SELECT 1 FROM lil WHERE lil_usr_login = 'INTEGRA'").Count == 1, 90);
            Assert.Equal("E", Valor(smart, "SELECT smm_exec FROM smm"));
            Assert.Equal("E", Valor(smart, "SELECT rcl_stat FROM rcl"));

            Assert.Equal(HttpStatusCode.OK, cliente.GetAsync("/atualizar-status/reset-fila-rcl?serie=1&os=100").Result.StatusCode);
            Assert.Equal("PENDENTE", Valor(smart, "SELECT status_fila FROM fila_rcl_clickvita"));
            Assert.Equal(HttpStatusCode.OK, cliente.GetAsync("/atualizar-status/reset-arquivos-integracao?serie=1&os=100&smm=1").Result.StatusCode);
            Assert.Equal("PENDENTE_ENVIO", Valor(smart, "SELECT status FROM arquivos_integracao_clickvita"));
            Assert.Empty(Banco.Linhas(smart, "SELECT 1 FROM arq_intconc_clickvita"));
            smart.Execute("UPDATE fila_rcl_clickvita SET status_fila = 'ERRO'");
            Assert.Equal(HttpStatusCode.OK, cliente.GetAsync("/atualizar-status/reset?serie=1&os=100").Result.StatusCode);
            Assert.Equal("PENDENTE", Valor(smart, "SELECT status_fila FROM fila_rcl_clickvita"));
            var invalido = cliente.GetAsync("/atualizar-status/reset?serie=1").Result;
            Assert.Equal(HttpStatusCode.BadRequest, invalido.StatusCode);
            Assert.Contains("Parametro informados inválidos", invalido.Content.ReadAsStringAsync().Result);

            cliente.DefaultRequestHeaders.Authorization = null;
            Assert.Equal(HttpStatusCode.Unauthorized, cliente.GetAsync("/swagger/index.html").Result.StatusCode);
            cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("smart:SWAGGER_PASSWORD_PLACEHOLDER")));
            Assert.Contains("/autenticar", cliente.GetStringAsync("/swagger/Status/swagger.json").Result);
            Assert.Contains("/atualizar-status/laudo", cliente.GetStringAsync("/swagger/Integração/swagger.json").Result);
            Assert.Equal(HttpStatusCode.Unauthorized, cliente.GetAsync("/hangfire").Result.StatusCode);
            foreach (string errado in new[] { "smart:errada", "smart", ":smart" })
            {
                cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(errado)));
                Assert.Equal(HttpStatusCode.Unauthorized, cliente.GetAsync("/hangfire").Result.StatusCode);
            }
            cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("smart:smart")));
            Assert.Equal(HttpStatusCode.OK, cliente.GetAsync("/hangfire").Result.StatusCode);

            // LimparTabelas drops the succeeded jobs only when enabled and past the size limit.
            int Sucesso()
            {
                using var conexao = new Npgsql.NpgsqlConnection(Hangfire);
                conexao.Open();
                return Convert.ToInt32(new Npgsql.NpgsqlCommand("SELECT count(*) FROM hangfire.job WHERE statename = 'Succeeded'", conexao).ExecuteScalar());
            }
            Assert.True(Sucesso() > 0);
            var postGres = new Resultado.TELBELOR.servico.PostGresService();
            postGres.LimparTabelas(Hangfire, 0, "N");
            postGres.LimparTabelas(Hangfire, 100000, "S");
            Assert.True(Sucesso() > 0);
            postGres.LimparTabelas(Hangfire, 0, "S");
            Assert.Equal(0, Sucesso());
        }

        [Fact]
        public void ComHangfireOsJobsFicamAgendadosNoCron()
        {
            Banco.Conexao();
            List<string> Agendados()
            {
                using var conexao = new Npgsql.NpgsqlConnection(Hangfire);
                conexao.Open();
                using var leitor = new Npgsql.NpgsqlCommand("SELECT value FROM hangfire.set WHERE key = 'recurring-jobs' ORDER BY value", conexao).ExecuteReader();
                var lista = new List<string>();
                while (leitor.Read()) lista.Add(leitor.GetString(0));
                return lista;
            }

            using (new Api("{\"ExecutarApenasWebService\": \"N\", \"AtivarHangFire\": \"S\", \"ProcessosManutencao\": \"S\"}"))
            {
                Assert.Equal(10, Agendados().Count);
                Assert.Contains("Inserir laudo na fila.", Agendados());
            }
            using var limpeza = new Npgsql.NpgsqlConnection(Hangfire);
            limpeza.Open();
            new Npgsql.NpgsqlCommand("DELETE FROM hangfire.hash WHERE key LIKE 'recurring-job:%'; DELETE FROM hangfire.set WHERE key = 'recurring-jobs'", limpeza).ExecuteNonQuery();

            // The job table is some kB, far below a 1 MB limit: LimparTabelas leaves it alone.
            new Npgsql.NpgsqlCommand("INSERT INTO hangfire.job (statename, invocationdata, arguments, createdat) VALUES ('Succeeded', '{}', '[]', now())", limpeza).ExecuteNonQuery();
            var sucesso = new Npgsql.NpgsqlCommand("SELECT count(*) FROM hangfire.job WHERE statename = 'Succeeded'", limpeza);
            long antes = (long)sucesso.ExecuteScalar();
            new Resultado.TELBELOR.servico.PostGresService().LimparTabelas(Hangfire, 1, "S");
            Assert.Equal(antes, (long)sucesso.ExecuteScalar());
            new Npgsql.NpgsqlCommand("DELETE FROM hangfire.job", limpeza).ExecuteNonQuery();
        }

        [Fact]
        public void SemHangfireOsJobsRodamUmaVezNoInicioDoQueueAoEnvio()
        {
            var smart = Banco.Conexao().getInstacia();
            smart.Execute(@"
INSERT INTO osm (osm_serie, osm_num, osm_str, osm_dthr, osm_cnv, osm_pln_cod) VALUES (1, 100, 'S1', '2026-12-10 08:00', 'PART', '');
INSERT INTO smk (smk_cod, smk_tipo, smk_nome, smk_cod_tuss, smk_ind_web_laudo, smk_ind_sigiloso) VALUES ('HMG', 'S', 'Hemograma', '40304361', 'S', 'N'), ('GLI', 'S', 'Glicose', '40302040', 'S', 'N');
INSERT INTO pac (pac_reg, pac_nome, pac_sexo) VALUES (7, 'Maria Silva', 'F');
INSERT INTO smm (smm_osm_serie, smm_osm, smm_num, smm_cod, smm_tpcod, smm_exec) VALUES (1,100,1,'HMG','S','N'),(1,100,2,'GLI','S','N');
INSERT INTO rcl (rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod, rcl_tpcod, rcl_pac, rcl_stat, rcl_dthr_lib) VALUES (1,100,1,'HMG','S',7,'L','2026-12-10 11:00'),(1,100,2,'GLI','S',7,'L','2026-12-10 11:30');
INSERT INTO str VALUES ('S1', 'S1', 'E1');
INSERT INTO gcc VALUES ('G1', 'S1', 'S');
INSERT INTO config_integra_bcs VALUES ('G1', 'UNIT1', 'INST1', 'AB');
INSERT INTO cnv VALUES ('PART', 'Particular', 'N');");

            using var api = new Api("{\"ExecutarApenasWebService\": \"N\", \"AtivarHangFire\": \"N\", \"UltimaDataExecucaoStatusIntClickVita\": \"01/12/2026\"}");

            Assert.Equal("FINALIZADO FINALIZADO", string.Join(" ", Banco.Linhas(smart, "SELECT status FROM arquivos_integracao_clickvita").Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Equal(2, Banco.Linhas(smart, "SELECT 1 FROM arq_integrados_clickvita").Count);
            Assert.Empty(Banco.Linhas(smart, "SELECT 1 FROM arq_intconc_clickvita"));
        }
    }
}
