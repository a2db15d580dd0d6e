/*
 * Runs a tray-resident Windows Forms panel that starts, stops and watches a set of external
 * programs, each picked by a mode code such as INI, MGL, GL, CRF or ROK. The constructor copies
 * app settings into fields, and recuperarPathExe turns a mode code into a per-mode folder beside
 * the application, extracts lib/publish.zip there when the folder is missing, and patches its
 * appsettings.json. The RunExe variants then start that folder's executable with the mode's
 * argument string. ResetRegistros reads count files written into a mode folder to decide whether
 * to kill and restart the programs, and Loop repeats it on a background thread when automatic
 * reset is on. The shared files field holds the last resolved path, and ResetRegistros depends on
 * it being set by the call just before it reads.
 */
using System.IO.Compression;
using System.Diagnostics;
using System;
using System.Windows.Forms;
using System.Configuration;
using Microsoft.VisualBasic.FileIO;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Runtime.Versioning;
using System.Configuration.Assemblies;

namespace Resultado.Informacoes
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Archive and target folder used only by button1_Click's ExtractZip call, read from the
        /// CaminhoZip and PastaDestino settings.
        /// </summary>
        string caminhoZip = string.Empty;
        string pastaDestino = string.Empty;
        /// <summary>
        /// DispararProcessos() returns without starting anything while any process with this name
        /// is running.
        /// </summary>
        string processoAlvo = string.Empty;
        /// <summary>
        /// The executable file name is the same for every mode; recuperarPathExe joins it to each
        /// mode's own folder.
        /// </summary>
        string executavel = string.Empty;
        string parametros = string.Empty;

        /// <summary>
        /// Per-mode argument strings, each read from the setting of the same upper-case name;
        /// recuperarPathExe returns the chosen one as the second list element, which RunExe passes
        /// on the command line.
        /// </summary>
        string ini = string.Empty;
        string mgl = string.Empty;
        string gl = string.Empty;
        string ml = string.Empty;
        string glc = string.Empty;
        string il = string.Empty;
        string crf = string.Empty;
        string ifr = string.Empty;
        string ifrm = string.Empty;
        string rfr = string.Empty;
        string crok = string.Empty;
        string rok = string.Empty;
        string ela = string.Empty;
        string ase = string.Empty;

        string mpatp = string.Empty;

        /// <summary>
        /// Per-mode folder names, resolved against the application base directory; each mode gets
        /// its own extracted copy of lib/publish.zip there.
        /// </summary>
        string pathini = string.Empty;
        string pathmgl = string.Empty;
        string pathgl = string.Empty;
        string pathml = string.Empty;
        string pathglc = string.Empty;
        string pathil = string.Empty;
        string pathmpatp = string.Empty;
        string pathcrf = string.Empty;
        string pathifr = string.Empty;
        string pathifrm = string.Empty;
        string pathrfr = string.Empty;
        string pathcrok = string.Empty;
        string pathrok = string.Empty;
        string pathela = string.Empty;
        string pathase = string.Empty;



        /// <summary>
        /// Defaults for the IntervaloThread value written into a freshly extracted mode's
        /// appsettings.json; the TEMPO* settings override them when present.
        /// </summary>
        int tempoini = 0;
        int tempomgl = 0;
        int tempogl = 5;
        int tempoml = 2;
        int tempoglc = 5;
        int tempoil = 2;
        int tempompatp = 5;

        /// <summary>
        /// Applied to CRF the same way; the modes IFR through ASE have no such field and get the
        /// fallback 3 in recuperarPathExe.
        /// </summary>
        int tempocrf = 30;
        /// <summary>
        /// Written as DataAtualDiasBuscar into each mode's appsettings.json, and re-read from the
        /// config file on every recuperarPathExe call.
        /// </summary>
        int qtddiasbuscar = 17;
        /// <summary>
        /// Minutes ResetRegistros keeps polling the reset queue after a reset before giving up on
        /// the timer.
        /// </summary>
        int temporeset = 30;
        /// <summary>
        /// Queue count that must be exceeded to trigger a reset; with 3, a count of 4 resets and a
        /// count of 3 only calls DispararProcessos.
        /// </summary>
        int quantidadereset = 3;
        /// <summary>
        /// Last list returned by recuperarPathExe; ResetRegistros takes the folder of files[0] to
        /// find the log files, so it reads from whichever mode was resolved last.
        /// </summary>
        List<string> files = new List<string>();
        /// <summary>
        /// First command-line argument, shown in lblMain; when it is non-empty, ResetRegistros
        /// restarts through INI and RFR instead of waiting on CROK.
        /// </summary>
        string execMain = string.Empty;
        /// <summary>
        /// Gates the mode buttons and the restart buttons; starts true only when ADM is "S", and
        /// button21 flips it at run time.
        /// </summary>
        bool clickLiberado = true;
        /// <summary>
        /// Copied into the GLC folder's appsettings.json when that folder is freshly extracted.
        /// </summary>
        string ConcatenarLaudoGeralaudo = "S";
        /// <summary>
        /// The value "S" makes the constructor start Loop on a background thread.
        /// </summary>
        string EXECCOMRESETAUTOMATICO = "N";

        string adm = "N";
        /// <summary>
        /// The value "S" adds ELA or ASE to the modes DispararModos starts.
        /// </summary>
        string fluxoComplementarELA = "N";
        string fluxoComplementarASE = "N";
        /// <summary>
        /// Copied into the IL folder's appsettings.json under a differently named key on fresh
        /// extraction.
        /// </summary>
        string LimparRegistroarquivos_integracao_torteto = "N";

        /// <summary>
        /// Reads every setting once; a key missing from appSettings yields null, so a string flag
        /// such as fluxoComplementarELA then never equals "S" and its feature stays off.
        /// </summary>
        public Form1(string[] args)
        {
            // Set before InitializeComponent so that the controls created there inherit this font
            // from the form.
            Font = new Font("Segoe UI", 9F);
            InitializeComponent();
            notifyIcon.Visible = true;
            // Replaces the placeholder tooltip text that the designer assigns to the tray icon.
            notifyIcon.Text = "Integração TorteTo";
            notifyIcon.DoubleClick += notifyIcon_DoubleClick;
            // Only the first argument is kept; any further arguments are ignored.
            if (args.Length > 0)
            {
                execMain = args.FirstOrDefault();
                lblMain.Text = execMain;
            }

            LimparRegistroarquivos_integracao_torteto = ConfigurationManager.AppSettings["LimparRegistroarquivos_integracao_torteto"];
            fluxoComplementarELA = ConfigurationManager.AppSettings["FLUXOCOMPLEMENTARSTATUSELA"];
            fluxoComplementarASE = ConfigurationManager.AppSettings["FLUXOCOMPLEMENTARSTATUSASE"];
            EXECCOMRESETAUTOMATICO = ConfigurationManager.AppSettings["EXECCOMRESETAUTOMATICO"];
            ConcatenarLaudoGeralaudo = ConfigurationManager.AppSettings["ConcatenarLaudoGeralaudo"];
            caminhoZip = ConfigurationManager.AppSettings["CaminhoZip"];
            pastaDestino = ConfigurationManager.AppSettings["PastaDestino"];
            processoAlvo = ConfigurationManager.AppSettings["ProcessoAlvo"];
            executavel = ConfigurationManager.AppSettings["Executavel"];
            parametros = ConfigurationManager.AppSettings["Parametros"];

            ini = ConfigurationManager.AppSettings["INI"];
            mgl = ConfigurationManager.AppSettings["MGL"];
            gl = ConfigurationManager.AppSettings["GL"];
            ml = ConfigurationManager.AppSettings["ML"];
            glc = ConfigurationManager.AppSettings["GLC"];
            il = ConfigurationManager.AppSettings["IL"];
            mpatp = ConfigurationManager.AppSettings["MPATP"];
            crf = ConfigurationManager.AppSettings["CRF"];
            ifr = ConfigurationManager.AppSettings["IFR"];
            ifrm = ConfigurationManager.AppSettings["IFRM"];
            rfr = ConfigurationManager.AppSettings["RFR"];
            crok = ConfigurationManager.AppSettings["CROK"];
            rok = ConfigurationManager.AppSettings["ROK"];
            ela = ConfigurationManager.AppSettings["ELA"];
            ase = ConfigurationManager.AppSettings["ASE"];

            pathini = ConfigurationManager.AppSettings["PATHINI"];
            pathmgl = ConfigurationManager.AppSettings["PATHMGL"];
            pathgl = ConfigurationManager.AppSettings["PATHGL"];
            pathml = ConfigurationManager.AppSettings["PATHML"];
            pathglc = ConfigurationManager.AppSettings["PATHGLC"];
            pathil = ConfigurationManager.AppSettings["PATHIL"];
            pathmpatp = ConfigurationManager.AppSettings["PATHMPATP"];
            pathcrf = ConfigurationManager.AppSettings["PATHCRF"];
            pathifr = ConfigurationManager.AppSettings["PATHIFR"];
            pathifrm = ConfigurationManager.AppSettings["PATHIFRM"];
            pathrfr = ConfigurationManager.AppSettings["PATHRFR"];
            pathcrok = ConfigurationManager.AppSettings["PATHCROK"];
            pathrok = ConfigurationManager.AppSettings["PATHROK"];
            pathela = ConfigurationManager.AppSettings["PATHELA"];
            pathase = ConfigurationManager.AppSettings["PATHASE"];

            // Raw timing strings; each is parsed only when present and non-empty.
            string pTempoINI = ConfigurationManager.AppSettings["TEMPOINI"];
            string pTempoMGL = ConfigurationManager.AppSettings["TEMPOMGL"];
            string pTempoGL = ConfigurationManager.AppSettings["TEMPOGL"];
            string pTempoML = ConfigurationManager.AppSettings["TEMPOML"];
            string pTempoGLC = ConfigurationManager.AppSettings["TEMPOGLC"];
            string pTempoIL = ConfigurationManager.AppSettings["TEMPOIL"];
            string pTempoMPATP = ConfigurationManager.AppSettings["TEMPOMPATP"];
            string pTempoCRF = ConfigurationManager.AppSettings["TEMPOCRF"];

            // A null or empty setting keeps the field initializer, anything else goes through
            // int.Parse: TEMPOGL="10" gives tempogl 10, while a missing TEMPOGL keeps 5. A
            // non-numeric value throws here, and the form is then not constructed.
            tempoini = pTempoINI != null && pTempoINI != "" ? int.Parse(pTempoINI) : tempoini;
            tempomgl = pTempoMGL != null && pTempoMGL != "" ? int.Parse(pTempoMGL) : tempomgl;
            tempogl = pTempoGL != null && pTempoGL != "" ? int.Parse(pTempoGL) : tempogl;
            tempoml = pTempoML != null && pTempoML != "" ? int.Parse(pTempoML) : tempoml;
            tempoglc = pTempoGLC != null && pTempoGLC != "" ? int.Parse(pTempoGLC) : tempoglc;
            tempoil = pTempoIL != null && pTempoIL != "" ? int.Parse(pTempoIL) : tempoil;
            tempompatp = pTempoMPATP != null && pTempoMPATP != "" ? int.Parse(pTempoMPATP) : tempompatp;
            tempocrf = pTempoCRF != null && pTempoCRF != "" ? int.Parse(pTempoCRF) : tempocrf;

            string pQtdDiasBuscar = ConfigurationManager.AppSettings["QTDDIASBUSCAR"];
            qtddiasbuscar = pQtdDiasBuscar != null && pQtdDiasBuscar != "" ? int.Parse(pQtdDiasBuscar) : qtddiasbuscar;
            string pTempoReset = ConfigurationManager.AppSettings["TEMPORESET"];
            temporeset = pTempoReset != null && pTempoReset != "" ? int.Parse(pTempoReset) : temporeset;
            string pQuantidadeReset = ConfigurationManager.AppSettings["QUANTIDADERESET"];
            quantidadereset = pQuantidadeReset != null && pQuantidadeReset != "" ? int.Parse(pQuantidadeReset) : quantidadereset;

            string pAdm = ConfigurationManager.AppSettings["ADM"];
            adm = pAdm != null && pAdm != "" ? pAdm : adm;
            // Any ADM value other than "S", including a lowercase "s", leaves the buttons locked.
            clickLiberado = adm == "S";


            if (EXECCOMRESETAUTOMATICO == "S")
            {
                // Loop runs on a thread-pool thread so the form stays responsive; its label
                // updates go through DefinirTexto for that reason.
                Task.Run(async () =>
                {
                    Loop();
                });
            }

        }
        private void btMatarProcessos_Click(object sender, EventArgs e)
        {
            MatarProcessos();
        }
        /// <summary>
        /// Kills every process under each of the three names in turn, waiting for each one to exit.
        /// </summary>
        public void MatarProcessos()
        {
            KillProcess("geralaudo");
            KillProcess("geralaudoConcatenar");
            KillProcess("Resultado.Monitor");
        }
        /////////////////////// LOOP ABAIXO
        int contadorResetQtd = 0;
        /// <summary>
        /// ResetRegistros contains no await, so each call runs to completion on this thread before
        /// the next one starts. The pacing comes from the sleeps inside it: 60 s at the end of the
        /// non-reset paths, none after a reset that returns early.
        /// </summary>
        public async void Loop()
        {
            while (true)
            {
                ResetRegistros();
            }
        }
        /// <summary>
        /// Resolves a mode code to [full executable path, argument string], stores that list in
        /// files and returns it. As side effects it extracts the mode folder from lib/publish.zip
        /// when the folder is missing and brings the folder's appsettings.json in line with the
        /// current settings.
        /// </summary>
        public List<string> recuperarPathExe(string tipo)
        {
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            string pathTipo = string.Empty;
            string executTipo = executavel;
            string filename = string.Empty;
            // Fallback interval for the modes that set no interval of their own.
            int intervaloThread = 3;


            // Independent if checks with no else; an unrecognised code leaves pathTipo empty, so
            // pathEnv becomes the base directory itself, which already exists, and nothing is
            // extracted.
            if (tipo.Equals("INI"))
            {
                pathTipo = pathini;
                filename = ini;
                intervaloThread = tempoini;
            }
            if (tipo.Equals("MGL"))
            {
                pathTipo = pathmgl;
                filename = mgl;
                intervaloThread = tempomgl;
            }
            if (tipo.Equals("GL"))
            {
                pathTipo = pathgl;
                filename = gl;
                intervaloThread = tempogl;
            }
            if (tipo.Equals("ML"))
            {
                pathTipo = pathml;
                filename = ml;
                intervaloThread = tempoml;
            }
            if (tipo.Equals("GLC"))
            {
                pathTipo = pathglc;
                filename = glc;
                intervaloThread = tempoglc;
            }
            if (tipo.Equals("IL"))
            {
                pathTipo = pathil;
                filename = il;
                intervaloThread = tempoil;
            }
            if (tipo.Equals("MPATP"))
            {
                pathTipo = pathmpatp;
                filename = mpatp;
                intervaloThread = tempompatp;
            }
            if (tipo.Equals("CRF"))
            {
                pathTipo = pathcrf;
                filename = crf;
                intervaloThread = tempocrf;
            }
            // IFR through ASE set only a folder and an argument, so intervaloThread stays 3 for
            // them.
            if (tipo.Equals("IFR"))
            {
                pathTipo = pathifr;
                filename = ifr;
            }
            if (tipo.Equals("IFRM"))
            {
                pathTipo = pathifrm;
                filename = ifrm;
            }
            if (tipo.Equals("RFR"))
            {
                pathTipo = pathrfr;
                filename = rfr;
            }
            if (tipo.Equals("CROK"))
            {
                pathTipo = pathcrok;
                filename = crok;
            }
            if (tipo.Equals("ROK"))
            {
                pathTipo = pathrok;
                filename = rok;
            }
            if (tipo.Equals("ELA"))
            {
                pathTipo = pathela;
                filename = ela;
            }
            if (tipo.Equals("ASE"))
            {
                pathTipo = pathase;
                filename = ase;
            }
            // Path.Combine throws on a null part, so every PATH* setting for a mode that is
            // actually resolved must be present.
            string pathEnv = Path.Combine(exePath, pathTipo);

            // Caminho do ZIP
            string zipFilePath = Path.Combine(exePath, "lib", "publish.zip");
            // Forces appSettings to be re-read from disk, so an edited QTDDIASBUSCAR takes effect
            // without restarting the application.
            ConfigurationManager.RefreshSection("appSettings");
            string pQtdDiasBuscar = ConfigurationManager.AppSettings["QTDDIASBUSCAR"];
            qtddiasbuscar = pQtdDiasBuscar != null && pQtdDiasBuscar != "" ? int.Parse(pQtdDiasBuscar) : qtddiasbuscar;

            // Captured before extraction, so the branches below still know whether the folder was
            // just created.
            bool notExists = !Directory.Exists(pathEnv);
            // Descompactar
            if (notExists)
                ExtractZip(zipFilePath, pathEnv);

            // Extracted folders are expected to hold appsettings.json at their root; without it
            // nothing is patched.
            string configFile = Path.Combine(pathEnv, "appsettings.json");


            if (File.Exists(configFile))
            {
                // Ler o JSON
                string json = File.ReadAllText(configFile);
                // Parses the file into a mutable tree so that single keys can be changed and the
                // whole file written back.
                JsonNode jsonData = JsonNode.Parse(json);

                // For an existing folder only DataAtualDiasBuscar is synced, and the file is
                // rewritten only when the stored text differs, for example "17" against a new
                // setting of 20.
                if (!notExists)
                {
                    if (jsonData != null)
                        if (jsonData["DataAtualDiasBuscar"]?.ToString() != qtddiasbuscar.ToString())
                        {
                            jsonData["DataAtualDiasBuscar"] = qtddiasbuscar.ToString();
                            File.WriteAllText(configFile, jsonData.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                        }
                }
                else if (jsonData != null)
                {
                    // For a fresh folder, patching happens only when IntervaloThread already
                    // exists; all values are stored as JSON strings.
                    if (jsonData["IntervaloThread"] != null)
                    {
                        jsonData["IntervaloThread"] = intervaloThread.ToString();
                        jsonData["DataAtualDiasBuscar"] = qtddiasbuscar.ToString();

                        // Only the GLC folder receives the concatenation flag.
                        if (tipo.Equals("GLC"))
                            jsonData["ConcatenarLaudoGeralaudo"] = ConcatenarLaudoGeralaudo;

                        // The IL folder receives the cleanup flag, stored under its own key name.
                        if (tipo.Equals("IL"))
                            jsonData["LimparRegistroarquivos_integracao_clickvita"] = LimparRegistroarquivos_integracao_torteto;



                        // Salvar alteração no JSON
                        File.WriteAllText(configFile, jsonData.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                        Console.WriteLine("Valor alterado com sucesso!");
                    }
                }

            }

            // Built from pathTipo rather than pathEnv, which gives the same path since both
            // combine with the base directory.
            string path = Path.Combine(exePath, pathTipo, executTipo);

            // A new list is assigned instead of clearing the old one, so lists returned earlier
            // keep their values.
            files = new List<string>();
            files.Add(path);
            files.Add(filename);

            return files;
        }
        /// <summary>
        /// Matches by process name without extension; a failure on one process is logged and the
        /// loop moves on to the next.
        /// </summary>
        public void KillProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                try
                {
                    Console.WriteLine($"Matando processo: {process.ProcessName} (ID: {process.Id})");
                    process.Kill();
                    // Waits without a timeout, so the call holds the caller until the killed
                    // process is gone.
                    process.WaitForExit(); // Aguarda o processo ser finalizado
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erro ao finalizar o processo " + process.ProcessName + ": " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Same as the single-argument overload, but leaves alone the process whose Id equals
        /// processId.
        /// </summary>
        public void KillProcess(string processName, int processId)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                try
                {
                    if (process.Id == processId)
                        continue;

                    Console.WriteLine($"Matando processo: {process.ProcessName} (ID: {process.Id})");
                    process.Kill();
                    process.WaitForExit(); // Aguarda o processo ser finalizado
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erro ao finalizar o processo " + process.ProcessName + ": " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Deletes any existing target folder first so that ExtractToDirectory, which fails on
        /// files that already exist, writes into an empty directory. Errors go only to the console;
        /// if extraction fails after the delete, the folder is left empty and later calls see it as
        /// existing.
        /// </summary>
        public void ExtractZip(string zipPath, string extractPath)
        {
            try
            {
                if (Directory.Exists(extractPath))
                {
                    Directory.Delete(extractPath, recursive: true);
                }

                Directory.CreateDirectory(extractPath);

                ZipFile.ExtractToDirectory(zipPath, extractPath);
                Console.WriteLine("Extração concluída.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao extrair o ZIP: " + ex.Message);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            ExtractZip(caminhoZip, pastaDestino);
        }
        /// <summary>
        /// Starts the program through "cmd /c start", so it opens in its own window and this method
        /// returns without waiting for it.
        /// </summary>
        public void RunExe(string exePath, string arguments)
        {
            try
            {
                if (File.Exists(exePath))
                {
                    string argumentsComando = "/c start " + exePath + " " + arguments;
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",  // Chama o cmd.exe
                        Arguments = argumentsComando, // Argumentos para cmd.exe
                        UseShellExecute = false, // Necessário para redirecionar entrada/saída
                        CreateNoWindow = false
                    };

                    // Inicia o processo
                    Process process = new Process { StartInfo = startInfo };
                    process.Start();
                }
                else
                {
                    Console.WriteLine("Executável não encontrado.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao executar o arquivo: " + ex.Message);
            }
        }
        /// <summary>
        /// WaitForExit waits on cmd.exe, and "start" without /wait returns as soon as the program
        /// is launched, so this returns right after the launch rather than when the program ends.
        /// </summary>
        public void RunExeAwait(string exePath, string arguments)
        {
            try
            {
                if (File.Exists(exePath))
                {
                    string argumentsComando = "/c start " + exePath + " " + arguments;
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",  // Chama o cmd.exe
                        Arguments = argumentsComando, // Argumentos para cmd.exe
                        UseShellExecute = false, // Necessário para redirecionar entrada/saída
                        CreateNoWindow = false
                    };

                    // Inicia o processo
                    Process process = new Process { StartInfo = startInfo };
                    process.Start();
                    process.WaitForExit();
                }
                else
                {
                    Console.WriteLine("Executável não encontrado.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao executar o arquivo: " + ex.Message);
            }
        }
        /// <summary>
        /// Starts the executable directly with a hidden window and waits for that program itself to
        /// exit, so files it writes are complete when the call returns.
        /// </summary>
        public void RunExeAwaitSemTela(string exePath, string arguments)
        {
            try
            {
                if (File.Exists(exePath))
                {
                    string argumentsComando = arguments;
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,  //Executar diretamente
                        Arguments = argumentsComando,
                        UseShellExecute = false, // Necessário para redirecionar entrada/saída
                        RedirectStandardOutput = false,
                        RedirectStandardError = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    // Inicia o processo
                    Process process = new Process { StartInfo = startInfo };
                    process.Start();
                    process.WaitForExit();
                }
                else
                {
                    Console.WriteLine("Executável não encontrado.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao executar o arquivo: " + ex.Message);
            }
        }
        /// <summary>
        /// The three executar variants differ only in how the resolved executable is launched; each
        /// also overwrites files through recuperarPathExe.
        /// </summary>
        public void executar(string tipo)
        {
            var files = recuperarPathExe(tipo);
            RunExe(files[0], files[1]);
        }
        public void executarAwait(string tipo)
        {
            var files = recuperarPathExe(tipo);
            RunExeAwait(files[0], files[1]);
        }
        public void executarAwaitSemTela(string tipo)
        {
            var files = recuperarPathExe(tipo);
            RunExeAwaitSemTela(files[0], files[1]);
        }
        /// <summary>
        /// Starts the modes the restart buttons start, only when no ProcessoAlvo process runs.
        /// </summary>
        public void DispararProcessos()
        {
            // Any running process with the configured name blocks the whole set from starting.
            if (Process.GetProcessesByName(processoAlvo).Length > 0)
                return;
            DispararModos();
        }
        /// <summary>
        /// Starts the pipeline's modes, and ELA and ASE when their flows are on.
        /// </summary>
        private void DispararModos()
        {
            // Started one after another through cmd start, so none waits for the previous one to
            // finish.
            DispararProcessos("MGL");
            DispararProcessos("GL");
            DispararProcessos("ML");
            DispararProcessos("GLC");
            DispararProcessos("IL");
            if (fluxoComplementarELA == "S")
                DispararProcessos("ELA");
            if (fluxoComplementarASE == "S")
                DispararProcessos("ASE");
        }
        public void DispararProcessos(string tipo)
        {
            executar(tipo);
        }
        public void DispararProcessosAwait(string tipo)
        {
            executarAwait(tipo);
        }


        /// <summary>
        /// Every mode button does nothing while clickLiberado is false.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("GL");
        }
        private void button6_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("MPATP");
        }
        private void button7_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("INI");
        }

        private void button8_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("MGL");
        }
        private void button3_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("ML");
        }
        private void button4_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("GLC");
        }
        private void button5_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("IL");
        }
        /// <summary>
        /// Starts the four processing modes without MGL or INI and without waiting between them.
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;

            executar("GL");
            executar("ML");
            executar("GLC");
            executar("IL");
        }
        /// <summary>
        /// Called only for the side effects of recuperarPathExe, such as extracting a missing
        /// folder and patching its config; the returned list is discarded, but files is still
        /// overwritten.
        /// </summary>
        public void CriarPath(string tipo)
        {
            recuperarPathExe(tipo);
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
            CriarPath("INI");
        }

        private void button10_Click(object sender, EventArgs e)
        {
            CriarPath("MGL");
        }

        private void button11_Click(object sender, EventArgs e)
        {
            CriarPath("GL");
        }

        private void button12_Click(object sender, EventArgs e)
        {
            CriarPath("ML");
        }

        private void button13_Click(object sender, EventArgs e)
        {
            CriarPath("GLC");
        }

        private void button14_Click(object sender, EventArgs e)
        {
            CriarPath("IL");
        }

        private void button15_Click(object sender, EventArgs e)
        {
            CriarPath("MPATP");
        }
        /// <summary>
        /// Prepares the folders of all fifteen modes, so every later start finds its executable in
        /// place.
        /// </summary>
        private void button16_Click(object sender, EventArgs e)
        {
            CriarPath("INI");
            CriarPath("MGL");
            CriarPath("GL");
            CriarPath("ML");
            CriarPath("GLC");
            CriarPath("IL");
            CriarPath("ELA");
            CriarPath("ASE");
            CriarPath("MPATP");
            CriarPath("CRF");
            CriarPath("IFR");
            CriarPath("IFRM");
            CriarPath("RFR");
            CriarPath("ROK");
            CriarPath("CROK");
        }

        /// <summary>
        /// Runs on the UI thread, so the form does not respond during the 1 s and 15 s sleeps
        /// between stopping the programs, starting MGL and INI, and starting the four processing
        /// modes.
        /// </summary>
        private void button17_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            KillProcess("geralaudo");
            KillProcess("geralaudoConcatenar");
            KillProcess("Resultado.Monitor");
            Thread.Sleep(1000);

            executar("MGL");
            executar("INI");
            Thread.Sleep(15000);
            executar("GL");
            executar("ML");
            executar("GLC");
            executar("IL");
        }

        private void button18_Click(object sender, EventArgs e)
        {
            KillProcess("geralaudo");
            KillProcess("geralaudoConcatenar");
            KillProcess("Resultado.Monitor");
        }

        

        /// <summary>
        /// Starts only MGL and INI, the modes that come before the processing modes in the restart
        /// order.
        /// </summary>
        private void button19_Click(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            executar("MGL");
            executar("INI");
        }

        /// <summary>
        /// Runs one full ResetRegistros pass on the UI thread, blocking the form for its sleeps and
        /// polling loops, at least the final 60 s.
        /// </summary>
        private void button18_Click_1(object sender, EventArgs e)
        {
            if (!clickLiberado)
                return;
            ResetRegistros();
        }

        /// <summary>
        /// Returns the last quantidade lines of the file in their original order, retrying up to 5
        /// times one second apart on IOException. A missing file also counts as an IOException, so
        /// it costs about 5 s and yields an empty list. After reading, a file with more than 10
        /// lines is rewritten to keep only those last lines: 12 lines with quantidade 2 return the
        /// final 2 and shrink the file to them.
        /// </summary>
        public List<string> ReadFileTentativas(string pathCompleta, int quantidade)
        {
            int tentativas = 5;
            int delayEntreTentativas = 1000;

            List<string> list = new List<string>();
            for (int t = 1; t <= tentativas; t++)
            {
                try
                {
                    // Reversing, taking and reversing again keeps the last N lines in file order.
                    list = File.ReadLines(pathCompleta).Reverse().Take(quantidade).Reverse().ToList();
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(delayEntreTentativas);
                }
            }
            try
            {
                var lines = File.ReadLines(pathCompleta);
                // Files of 10 lines or fewer are left as they are; errors in this trimming step
                // are ignored.
                if (lines.Count() > 10)
                {
                    var novaSaida = lines.Reverse().Take(quantidade).Reverse().ToList();
                    File.WriteAllLines(pathCompleta, novaSaida);
                }
            }
            catch (Exception)
            {

            }
            return list;
        }
        /// <summary>
        /// Sets a label's text on the thread that owns the form, since ResetRegistros also runs
        /// from Loop on a thread-pool thread.
        /// </summary>
        private void DefinirTexto(Label label, string texto)
        {
            // BeginInvoke only posts the update, so the calling thread goes on without waiting for
            // the label to change.
            if (label.InvokeRequired)
            {
                label.BeginInvoke((Action)(() => label.Text = texto));
            }
            else
            {
                label.Text = texto;
            }
        }
        /// <summary>
        /// One monitoring pass. It refreshes the counts, reads queue, reset and host counts from
        /// log files in the CRF folder, and when the queue count exceeds quantidadereset it stops
        /// the programs, waits until the host and reset counts agree, and restarts the modes. After
        /// that it polls for up to temporeset minutes. Otherwise it starts the modes if
        /// processoAlvo is not running and sleeps 60 s.
        /// </summary>
        public async void ResetRegistros()
        {
            // Both launches return as soon as cmd has started the programs; the only delay before
            // the logs are read is the 1 s sleep. The last call resolves CRF, so files now points
            // into the CRF folder.
            executarAwait("INI");
            executarAwait("CRF");
            Thread.Sleep(1000);

            var pathWorkDir = Path.GetDirectoryName(files[0]);
            string fileNameRegistros = "log_quantidade_registros.txt";
            var path = Path.Combine(pathWorkDir, fileNameRegistros);
            // Takes the last two lines but parses only the first of them, in the form text@count:
            // lines "A@5" and "B@7" give 5, while a single line is used as it is.
            List<string> listRegistros = ReadFileTentativas(path, 2);

            // An empty file falls back to a line whose count part is 0; a line without '@' throws
            // on the [1] index.
            int qtdRegistrosFila = int.Parse((listRegistros.Count() > 0 ? listRegistros.ToArray() : new string[] { "2020-01-01@0" })[0].Split('@')[1]);
            DefinirTexto(lblTotalRegistros, qtdRegistrosFila.ToString());

            string fileNameRegistrosReset = "log_quantidade_registros_filareset.txt";
            path = Path.Combine(pathWorkDir, fileNameRegistrosReset);
            List<string> listRegistrosReset = ReadFileTentativas(path, 1);
            // These files hold a bare integer on their last line; an empty read counts as 0.
            int qtdRegistrosFilaReset = int.Parse(listRegistrosReset.Count > 0 ? listRegistrosReset.ToArray()[0] : "0");

            string fileNameRegistrosHost = "log_quantidade_registros_filahost.txt";
            path = Path.Combine(pathWorkDir, fileNameRegistrosHost);
            List<string> listRegistrosHost = ReadFileTentativas(path, 1);
            int qtdRegistrosFilaHost = int.Parse((listRegistrosHost.Count() > 0 ? listRegistrosHost.ToArray() : new string[] { "0" })[0]);
            // Without any queue count the pass behaves as a quiet cycle: start the modes if
            // allowed, then sleep.
            if (listRegistros.Count() > 0)
            {
                if (qtdRegistrosFila > quantidadereset)
                {
                    // The programs are stopped before IFR runs so that none of them processes the
                    // queue during the reset.
                    KillProcess("geralaudo");
                    KillProcess("geralaudoConcatenar");
                    KillProcess("Resultado.Monitor");

                    //iniciar monitor resetar bits
                    executarAwait("IFR");

                    // Polls with no time limit: each pass re-runs CRF hidden, waits for it, sleeps
                    // 5 s and re-reads both counts, until the two counts are equal.
                    while (qtdRegistrosFilaHost != qtdRegistrosFilaReset)
                    {
                        DefinirTexto(lblWait, "Aguardando analise fila host, fila reset...");
                        executarAwaitSemTela("CRF");
                        Thread.Sleep(5000);

                        fileNameRegistrosReset = "log_quantidade_registros_filareset.txt";
                        path = Path.Combine(pathWorkDir, fileNameRegistrosReset);
                        listRegistrosReset = ReadFileTentativas(path, 1);

                        qtdRegistrosFilaReset = int.Parse(listRegistrosReset.Count > 0 ? listRegistrosReset.ToArray()[0] : "0");

                        fileNameRegistrosHost = "log_quantidade_registros_filahost.txt";
                        path = Path.Combine(pathWorkDir, fileNameRegistrosHost);
                        listRegistrosHost = ReadFileTentativas(path, 1);
                        qtdRegistrosFilaHost = int.Parse((listRegistrosHost.Count() > 0 ? listRegistrosHost.ToArray() : new string[] { "0" })[0]);
                    }
                    DefinirTexto(lblWait, "");

                    // Kills again, since processes started during the wait would otherwise keep
                    // running alongside the restart.
                    KillProcess("geralaudo");
                    KillProcess("geralaudoConcatenar");
                    KillProcess("Resultado.Monitor");
                    // When the host count is 0, nothing is restarted here and the pass falls
                    // through to the 60 s sleep.
                    if (qtdRegistrosFilaHost > 0)
                    {
                        // With a startup argument, the restart goes through INI, a 15 s pause, RFR
                        // and a 2 s pause.
                        if (execMain != "")
                        {
                            DispararProcessosAwait("INI");
                            Thread.Sleep(15000);
                            executarAwait("RFR");
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            bool resetBitOk = false;
                            List<string> listFileResetMonitorOK;
                            // Without one, it polls with no time limit until the CROK log's last
                            // line is exactly "OK".
                            while (!resetBitOk)
                            {
                                DefinirTexto(lblWait, "Aguardando fila reset...");
                                executarAwaitSemTela("CROK");
                                Thread.Sleep(1000);

                                fileNameRegistrosHost = "log_registros_filareset_ok.txt";
                                // executarAwaitSemTela("CROK") has just reset files to the CROK
                                // folder, so this file is read there and not from pathWorkDir.
                                path = Path.Combine(Path.GetDirectoryName(files[0]), fileNameRegistrosHost);

                                listFileResetMonitorOK = ReadFileTentativas(path, 1);
                                // An empty read counts as "NOK" and keeps the loop going.
                                var valorResetBit = (listFileResetMonitorOK.Count() > 0 ? listFileResetMonitorOK.ToArray() : new string[] { "NOK" })[0];

                                if (valorResetBit == "OK")
                                {
                                    resetBitOk = true;
                                }
                            }
                        }
                        DefinirTexto(lblWait, "");

                        // Starts the modes without the processoAlvo check that DispararProcessos
                        // makes.
                        DispararModos();

                        //inicia looping na leitura da fila reset
                        DateTime dataRegistroRemovido = DateTime.Now;
                        // temporeset is in minutes: 30 gives 30 × 60 × 1000 = 1,800,000 ms from
                        // now.
                        DateTime dataLimite = DateTime.Now.AddMilliseconds((temporeset * 60 * 1000));
                        // Counts resets since the form was created, across all calls, and shows it
                        // in lblReset.
                        contadorResetQtd++;
                        DefinirTexto(lblReset, "Reset: " + dataRegistroRemovido.ToString("dd/MM/yyyy HH:mm:ss") + " (" + contadorResetQtd.ToString() + "x)...");
                        // Each pass takes at least 4 s plus the CRF run time; dataRegistroRemovido
                        // is refreshed at the end, so the loop stops once that time passes
                        // dataLimite.
                        while (dataLimite > dataRegistroRemovido)
                        {
                            DefinirTexto(lblWait, "Aguardando fila reset(2)...");
                            Thread.Sleep(2000);
                            executarAwaitSemTela("CRF");
                            Thread.Sleep(2000);

                            fileNameRegistrosReset = "log_quantidade_registros_filareset.txt";
                            path = Path.Combine(pathWorkDir, fileNameRegistrosReset);
                            listRegistrosReset = ReadFileTentativas(path, 1);
                            qtdRegistrosFilaReset = int.Parse(listRegistrosReset.Count > 0 ? listRegistrosReset.ToArray()[0] : "0");
                            // A non-zero reset count ends the pass at once, and the return skips
                            // the closing 60 s sleep.
                            if (qtdRegistrosFilaReset > 0)
                            {
                                DefinirTexto(lblReset, "Reset: " + (DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")) + " (" + contadorResetQtd.ToString() + "x), saiu fila reset.");
                                DefinirTexto(lblWait, "");
                                return;
                            }
                            dataRegistroRemovido = DateTime.Now;
                        }
                        DefinirTexto(lblReset, "Reset: " + (DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")) + " (" + contadorResetQtd.ToString() + "x), saiu timer.");

                        DefinirTexto(lblWait, "");
                        return;
                    }
                }
                else
                {
                    // Count at or below the threshold: start the modes unless processoAlvo is
                    // running.
                    DispararProcessos();
                }
            }
            else
            {
                DispararProcessos();
            }
            // Blocks the calling thread, which is the UI thread when the pass was started by the
            // button.
            Thread.Sleep(60000);
        }


        private void button20_Click(object sender, EventArgs e)
        {
            CriarPath("CRF");
        }
        /// <summary>
        /// Only a close by the user is cancelled and turned into hiding to the tray;
        /// Application.Exit raises this event with a different reason, so the application still
        /// exits.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; // Cancela o fechamento do formulário
                this.Hide(); // Oculta o formulário
                notifyIcon.ShowBalloonTip(1000, "Integração TorteTo", "A aplicação ainda está em execução.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Brings the form back from the tray; Normal also undoes a minimised state.
        /// </summary>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }

        private void restaurarToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// The only way out from the tray, since closing the window only hides it.
        /// </summary>
        private void sairToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Flips the button lock at run time whatever ADM says, and shows the new value.
        /// </summary>
        private void button21_Click(object sender, EventArgs e)
        {
            clickLiberado = !(clickLiberado);
            MessageBox.Show(clickLiberado.ToString());
        }

        /// <summary>
        /// After the three worker programs, it kills every process named Resultado.Informacoes,
        /// which includes this application when it runs under that name.
        /// </summary>
        private void button22_Click(object sender, EventArgs e)
        {
            MatarProcessos();
            KillProcess("Resultado.Informacoes");
        }

        private void button23_Click(object sender, EventArgs e)
        {
            CriarPath("CRF");
        }
    }
}
