using System.Diagnostics;
using System.Net.Sockets;

namespace Resultado.Tests
{
    /// <summary>
    /// The portal stand-in on 127.0.0.1:5598 that the tests' INI names, started once for every
    /// test project, and the wait for what the programs do in the background.
    /// </summary>
    public static class Standins
    {
        public static readonly string Recebidos = Path.Combine(Path.GetTempPath(), "resultado-portal-5598");

        public static bool Aberta(int porta)
        {
            try
            {
                new TcpClient("127.0.0.1", porta).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void IniciarPortal()
        {
            if (!Aberta(5598))
            {
                Process.Start(new ProcessStartInfo(Path.GetFullPath("portal"), "5598 " + Recebidos) { UseShellExecute = false, RedirectStandardOutput = true });
                Esperar(() => Aberta(5598));
            }
        }

        public static void Esperar(Func<bool> condicao, int segundos = 60)
        {
            var relogio = Stopwatch.StartNew();
            while (!condicao())
            {
                Assert.True(relogio.Elapsed < TimeSpan.FromSeconds(segundos), "tempo esgotado");
                Thread.Sleep(200);
            }
        }
    }
}
