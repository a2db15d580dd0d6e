using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using Resultado.Informacoes;

namespace Resultado.Tests
{
    /// <summary>Form1's jobs under Mono, on the display that xvfb-run gives.</summary>
    public class Form1Tests
    {
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        private static T Campo<T>(Form1 form, string nome) => (T)typeof(Form1).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static void Definir(Form1 form, string nome, object valor) => typeof(Form1).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, valor);

        /// <summary>A form whose program file does not exist, so no mode really starts.</summary>
        private static Form1 Formulario()
        {
            var form = new Form1(new string[0]);
            Definir(form, "executavel", "programa-de-teste");
            return form;
        }

        private static JsonNode Configuracao(string pasta) => JsonNode.Parse(File.ReadAllText(Path.Combine(Base, pasta, "appsettings.json")));

        [Fact]
        public void RecuperarPathExeCriaAPastaDoZipEDepoisSoAtualizaOsDias()
        {
            foreach (var pasta in new[] { "GLC", "IL" })
            {
                if (Directory.Exists(Path.Combine(Base, pasta))) Directory.Delete(Path.Combine(Base, pasta), true);
            }
            var form = new Form1(new string[0]);

            var arquivos = form.recuperarPathExe("GLC");
            form.recuperarPathExe("IL");

            Assert.Equal(new[] { Path.Combine(Base, "GLC", "Resultado.Monitor"), "GLC" }, arquivos);
            Assert.True(File.Exists(arquivos[0]));
            Assert.Equal("5", (string)Configuracao("GLC")["IntervaloThread"]);
            Assert.Equal("17", (string)Configuracao("GLC")["DataAtualDiasBuscar"]);
            Assert.Equal("S", (string)Configuracao("GLC")["ConcatenarLaudoGeralaudo"]);
            Assert.Equal("N", (string)Configuracao("IL")["LimparRegistroarquivos_integracao_clickvita"]);

            var existente = Configuracao("GLC");
            existente["IntervaloThread"] = "9";
            existente["DataAtualDiasBuscar"] = "1";
            File.WriteAllText(Path.Combine(Base, "GLC", "appsettings.json"), existente.ToJsonString());
            form.recuperarPathExe("GLC");
            Assert.Equal("9", (string)Configuracao("GLC")["IntervaloThread"]);
            Assert.Equal("17", (string)Configuracao("GLC")["DataAtualDiasBuscar"]);
        }

        [Fact]
        public void ReadFileTentativasDevolveAsUltimasLinhasECortaOArquivoLongo()
        {
            var form = new Form1(new string[0]);
            string longo = Path.Combine(Base, "longo.txt"), curto = Path.Combine(Base, "curto.txt");
            File.WriteAllLines(longo, Enumerable.Range(1, 25).Select(i => "x@" + i));
            File.WriteAllLines(curto, Enumerable.Range(1, 5).Select(i => "x@" + i));

            Assert.Equal(new[] { "x@24", "x@25" }, form.ReadFileTentativas(longo, 2));
            Assert.Equal(new[] { "x@24", "x@25" }, File.ReadAllLines(longo));
            Assert.Equal(new[] { "x@5" }, form.ReadFileTentativas(curto, 1));
            Assert.Equal(5, File.ReadAllLines(curto).Length);
            Assert.Empty(form.ReadFileTentativas(Path.Combine(Base, "nao-existe.txt"), 1));
        }

        [Fact]
        public void DispararProcessosSoQuandoOProcessoAlvoNaoRoda()
        {
            var form = Formulario();
            Definir(form, "processoAlvo", System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            form.DispararProcessos();
            Assert.Empty(Campo<List<string>>(form, "files"));

            Definir(form, "processoAlvo", "processo-que-nao-roda");
            form.DispararProcessos();
            Assert.Equal("IL", Campo<List<string>>(form, "files")[1]);
        }

        [Fact]
        public void BotoesGuardadosObedecemAoAdm()
        {
            var form = Formulario();
            var executarGl = typeof(Form1).GetMethod("button2_Click", BindingFlags.NonPublic | BindingFlags.Instance);

            executarGl.Invoke(form, new object[] { null, EventArgs.Empty });
            Assert.Empty(Campo<List<string>>(form, "files"));

            Definir(form, "clickLiberado", true);
            executarGl.Invoke(form, new object[] { null, EventArgs.Empty });
            Assert.Equal("GL", Campo<List<string>>(form, "files")[1]);
        }

        [Fact]
        public void ProgramaSemTelaComMuitaSaidaTermina()
        {
            string programa = Path.Combine(Base, "muita-saida.sh");
            // Past the pipe buffer on each output that is not the runner's own, which keeps the log clean.
            File.WriteAllText(programa, "#!/bin/sh\nfor fd in 1 2; do [ \"$(readlink /proc/$PPID/fd/$fd)\" = \"$(readlink /proc/$$/fd/$fd)\" ] || head -c 300000 /dev/zero >&$fd; done\n");
            System.Diagnostics.Process.Start("chmod", "+x " + programa).WaitForExit();

            var execucao = System.Threading.Tasks.Task.Run(() => Formulario().RunExeAwaitSemTela(programa, ""));

            Assert.True(execucao.Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ResetRegistrosLeAContagemDaFila()
        {
            var form = Formulario();
            Definir(form, "quantidadereset", 100);
            string crf = Path.GetDirectoryName(form.recuperarPathExe("CRF")[0]);
            File.WriteAllLines(Path.Combine(crf, "log_quantidade_registros.txt"), new[] { "2026-12-01 10:00:00@7", "2026-12-01 10:05:00@9" });
            var rotulo = (System.Windows.Forms.Label)typeof(Form1).GetField("lblTotalRegistros", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

            new Thread(() => form.ResetRegistros()) { IsBackground = true }.Start();

            var limite = DateTime.Now.AddSeconds(30);
            while (rotulo.Text != "7" && DateTime.Now < limite) Thread.Sleep(200);
            Assert.Equal("7", rotulo.Text);
        }
    }
}
