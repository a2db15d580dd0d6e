using System;

namespace Resultado.Informacoes
{
    internal static class Program
    {
        /// <summary>
        /// The first argument, when given, is the main instance name (Form1's execMain).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(args));
        }
    }
}
