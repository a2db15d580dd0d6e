/*
 * Best-effort logging: each method appends one line to a text file or to Trace and swallows every
 * exception, so logging failures never reach the caller. The targets are a dated file next to the
 * executing assembly, a dated file under C:\SMART\RNDS, and either a dated file under
 * C:\SMART\TEMP or a path the caller gives. Every call opens and closes the file again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;

namespace Resultado.TELBELOR.servico
{
    public  class LogService
    {
        /// <summary>
        /// pTitulo is not written. The line holds today's date, the time, the message and, when
        /// present, the detail.
        /// </summary>
        public  void LogArquivoLocal(string pTitulo, string pMensagem, string pDetalhe)
        {
            try
            {
                string wDiretorio = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!Directory.Exists(wDiretorio))
                {
                    Directory.CreateDirectory(wDiretorio);
                }

                // The file name starts with today's date in year-day-month order. Opening with
                // append true in UTF-8 adds to an existing file instead of replacing it.
                StreamWriter wSw = new StreamWriter(wDiretorio + "\\" + DateTime.Today.ToString("yyyy-dd-MM") + "-logException.txt", true, Encoding.UTF8);
                wSw.WriteLine(DateTime.Today.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss") + " -  " + (string.IsNullOrEmpty(pMensagem) ? "" : pMensagem) + ". " + (string.IsNullOrEmpty(pDetalhe) ? "" : "Detalhe:" + pDetalhe));
                wSw.Flush();
                wSw.Close();
            }
            catch (Exception)
            {
            }
        }

        public void LogArquivo(string pTitulo, string pMensagem, string pDetalhe)
        {
            try
            {
                // Creating the fixed folder first lets the first write of a day succeed on a
                // machine where the folder does not exist yet.
                string wDiretorio = @"C:\SMART\RNDS";
                if (!Directory.Exists(wDiretorio))
                {
                    Directory.CreateDirectory(wDiretorio);
                }

                StreamWriter wSw = new StreamWriter(wDiretorio + "\\" + DateTime.Today.ToString("yyyy-dd-MM") + "-log.txt", true, Encoding.UTF8);
                // A non-empty title replaces the message and detail entirely, so they are dropped
                // for that call.
                if (!string.IsNullOrEmpty(pTitulo))
                {
                    wSw.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + pTitulo);
                }
                else
                {
                    wSw.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " -  " + (string.IsNullOrEmpty(pMensagem) ? "" : pMensagem) + ". " + (string.IsNullOrEmpty(pDetalhe) ? "" : "Detalhe:" + pDetalhe));
                }
                
                wSw.Flush();
                wSw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null or empty path falls back to a dated .log file under C:\SMART\TEMP. That folder is
        /// not created here, so if it is missing the append throws, the exception is swallowed and
        /// nothing is written.
        /// </summary>
        public void LogArquivo(string path, string pMensagem)
        {
            try
            {
                if (path == null)
                {
                    path = "";
                }

                string archiveName = @"C:\SMART\TEMP" + "\\" + DateTime.Today.ToString("yyyy-dd-MM") + ".log";
                if (path.Length > 0)
                {
                    archiveName = path;
                }

                var dados = DateTime.Now.ToString("HH:mm:ss") + " -  " + (string.IsNullOrEmpty(pMensagem) ? "" : pMensagem);
                StreamWriter sw = File.AppendText(archiveName);
                sw.WriteLine(dados);
                sw.Close();
           }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the same title-or-message line to Trace, so it goes to whatever trace listeners
        /// are configured. A non-empty title replaces the message and detail.
        /// </summary>
        public void DebugView(string pTitulo, string pMensagem, string pDetalhe)
        {
            try
            {
                if (!string.IsNullOrEmpty(pTitulo))
                {
                   Trace.WriteLine(pTitulo);
                }
                else
                {
                    Trace.WriteLine((string.IsNullOrEmpty(pMensagem) ? "" : pMensagem) + ". " + (string.IsNullOrEmpty(pDetalhe) ? "" : "Detalhe:" + pDetalhe));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
