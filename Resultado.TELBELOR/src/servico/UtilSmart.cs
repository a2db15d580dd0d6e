/*
 * Sends log messages to an optional static ILogger and always appends them to a text file in a
 * fixed directory, with errors prefixed by ERRO. File write failures, including directory
 * creation, are caught and shown on the console, so a failing file write does not reach the
 * caller.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;


namespace Resultado.TELBELOR.servico
{
    public class UtilSmart
    {
        private static readonly string LogDirectory = @"C:\Smart\Temp";
        private static readonly string LogFilePath = Path.Combine(LogDirectory, "logTorteTo.txt");
        
        private static void GravarLogEmArquivo(string mensagem)
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // Each line holds a yyyy-MM-dd HH:mm:ss local time stamp, a dash and the message.
                string logFormatado = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {mensagem}";
                File.AppendAllText(LogFilePath, logFormatado + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Se não conseguir gravar o log, ao menos mostra no console
                Console.WriteLine("Erro ao gravar log em arquivo: " + ex.Message);
            }
        }
        public static ILogger Logger { get; set; }

        public static void RegistrarLogWindows(string menssagemLog)
        {
            // A null Logger is skipped, so file logging still happens before any logger is
            // assigned.
            ILogger? windows = Logger;
            windows?.LogInformation(menssagemLog);
            GravarLogEmArquivo(menssagemLog);
        }

        public static void RegistrarLogErroWindows(string menssagemLogErro)
        {
            ILogger? windows = Logger;
            windows?.LogError(menssagemLogErro);
            GravarLogEmArquivo("ERRO: " + menssagemLogErro);
        }
    }
}
