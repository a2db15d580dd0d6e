/*
 * Runs an external report function through a file handshake. It fills an InvokeXml with name/value
 * items and writes it as XML into the working directory. It then starts an external executable
 * with the system name and that file's path and waits for it to exit. Finally it reads a result
 * XML of the same name from a temp directory and parses it. File names come from getFileName.
 */
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Modelos;
using System;
using System.Diagnostics;
using System.IO;

namespace Resultado.Api.Service
{
    public class WInvokeService
    {
        public WInvokeService()
        {
        }

        /// <summary>
        /// Builds one name/value item of the request XML.
        /// </summary>
        public It criaIt(String id, String tx)
        {
            return new It(id, tx);
        }

        public void Exe()
        {
            string nomeArquivo = this.getFileName();
            InvokeXml xml = new InvokeXml();
            // The file_async value is the name under which the result file is looked up after the
            // process exits.
            xml.It.Add(this.criaIt("file_async", nomeArquivo));
            xml.It.Add(this.criaIt("obj", "uof_print_web_laudo"));
            xml.It.Add(this.criaIt("lib", "weblaudo.pbd"));
            xml.It.Add(this.criaIt("pb", "9"));
            xml.It.Add(this.criaIt("async", "1"));
            xml.It.Add(this.criaIt("pac_reg", "100255"));
            xml.It.Add(this.criaIt("data_os", ""));
            xml.It.Add(this.criaIt("osm_serie", "123"));
            xml.It.Add(this.criaIt("osm_num", "35"));
            xml.It.Add(this.criaIt("smm_num", ""));
            xml.It.Add(this.criaIt("usi_tipo", "P"));
            xml.It.Add(this.criaIt("usi_cod_n", "100255"));
            xml.It.Add(this.criaIt("usi_cod_s", ""));
            xml.It.Add(this.criaIt("usi_login", "R100255"));
            xml.It.Add(this.criaIt("checados", "2"));
            xml.It.Add(this.criaIt("laudo_type", ""));
            xml.It.Add(this.criaIt("exame", ""));
            xml.It.Add(this.criaIt("visualizar", ""));
            xml.It.Add(this.criaIt("print_bt", ""));
            xml.It.Add(this.criaIt("usar_pront", ""));
            xml.It.Add(this.criaIt("baixarImagem", ""));
            xml.It.Add(this.criaIt("token", "TOKEN_PLACEHOLDER"));
            xml.It.Add(this.criaIt("item_psv", "8982"));
            xml.It.Add(this.criaIt("tpPrint", ""));
            xml.It.Add(this.criaIt("filter_rcl_dthr", "N"));
            xml.It.Add(this.criaIt("cache", "N"));

            string strXml = xml.ToXML();
            string currentDir = Directory.GetCurrentDirectory();
            // Built from the working directory at call time, joined with "/".
            string pathToSave = currentDir + "/" + this.getFileName();
            File.WriteAllText(pathToSave, strXml);

            string system = "smartweb";
            string invokeDest = "";

            ProcessStartInfo codeProcessStartInfo = new ProcessStartInfo();
            // The process receives two space-separated arguments: the system name, then the
            // request file path.
            codeProcessStartInfo.Arguments = system + " " + pathToSave;
            // With system "smartweb" and an empty invokeDest this resolves to
            // smartweb_invoke_function.exe in the libs folder.
            codeProcessStartInfo.FileName = "c:\\smart\\libs\\" + system + invokeDest + "_invoke_function.exe";
            // Starts the executable directly rather than through the shell.
            codeProcessStartInfo.UseShellExecute = false;
            codeProcessStartInfo.RedirectStandardOutput = false;
            Constantes.WriteLineLog("chamando invoke_function.exe");

            try
            {
                // The result file is read once the process has exited, after it has written it.
                using Process codeProcess = Process.Start(codeProcessStartInfo);
                int invokeId = codeProcess.Id;
                // Blocks the calling thread with no timeout until the external process ends.
                codeProcess.WaitForExit();

                // The result is expected in the temp folder under the bare generated name, not
                // next to the request file.
                nomeArquivo = @"c:\smart\temp\" + nomeArquivo;

                string xmlResult = File.ReadAllText(nomeArquivo);
                InvokeXml jobXml = InvokeXml.LoadFromXMLString(xmlResult);
            }
            catch(Exception ex)
            {
                // Any failure, from starting the process, a missing result file or bad XML, is
                // rethrown with only its message kept and no inner exception.
                throw new Exception("Erro ao chamar weblaudos: " + ex.Message);
            }
        }

        public String getFileName()
        {
            // A new Random on each call.
            Random rnd = new Random();
            // The random part is below 2^15, so 0 to 32767; the time is day, month, year, then
            // the 24-hour clock down to milliseconds.
            return "SMDLWL" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + rnd.Next((int)(Math.Pow(2, 15))).ToString() + ".xml";
        }

        /// <summary>
        /// Creates the file, or truncates an existing one to zero length, and closes the handle at
        /// once.
        /// </summary>
        public void createFile(String path)
        {
            using (File.Create(path))
            { }
        }
    }
}
