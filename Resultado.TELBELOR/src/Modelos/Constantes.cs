/*
 * Shared static helpers: a day-based text log beside the running assembly, a base64 blank PDF,
 * fixed label and executable-name strings, a process start-time lookup through wmic, settable path
 * and flag values, and the SQL text that selects result rows whose status must be reported. The
 * three static string properties are the only state; they stay null until assigned and are visible
 * process-wide. Each logging method opens, appends to and closes the file on every call, so no
 * handle is held between calls.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Mail;
using System.Linq;
using Resultado.TELBELOR.Modelos;
using Newtonsoft.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Drawing;
using Resultado.TELBELOR.Entidade;
using System.Collections.Concurrent;

namespace Resultado.TELBELOR.Modelos
{
    public static partial class Constantes
    {
        /// <summary>
        /// Appends one line to today's log: the date and time, then pMensagem followed by a period,
        /// then Detalhe: and pDetalhe when that is not empty. For example, mensagem falha with a
        /// null detalhe writes the timestamp, -  falha. and nothing after.
        /// </summary>
        public static void LogArquivoLocal(String pTitulo, String pMensagem, String pDetalhe) {

            // Any exception, such as a locked or unwritable file, is caught and dropped, so
            // logging never throws into the caller and that line is simply lost.
            try {

                // The folder comes from the executing assembly's location, not the working
                // directory, so the log sits next to the deployed binaries.
                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!Directory.Exists(path)) {
                    System.IO.Directory.CreateDirectory(path);
                }
                // The true argument opens in append mode and creates the file on the first write;
                // the name includes the current date, so each day gets its own file.
                StreamWriter sw = new StreamWriter(path + @"\" + DateTime.Today.ToString("yyyy-dd-MM") + "-log.txt", true, System.Text.Encoding.UTF8);
                sw.WriteLine(DateTime.Today.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss") + " -  " + (String.IsNullOrEmpty(pMensagem) ? "" : pMensagem) + ". " + (String.IsNullOrEmpty(pDetalhe) ? "" : "Detalhe:" + pDetalhe));
                sw.Flush();
                sw.Close();

            }
            catch (Exception)
            {


            }

        }
        /// <summary>
        /// Writes to the same file with the same timestamp prefix as LogArquivoLocal, but logs the
        /// text as given; a null text becomes an empty message instead of skipping the line.
        /// </summary>
        public static void WriteLineLog(string texto)
        {
            try
            {
                if (texto == null)
                    texto = string.Empty;

                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!Directory.Exists(path)) {
                    System.IO.Directory.CreateDirectory(path);
                }

                StreamWriter sw = new StreamWriter(path + @"\" + DateTime.Today.ToString("yyyy-dd-MM") + "-log.txt", true, System.Text.Encoding.UTF8);
                sw.WriteLine(DateTime.Today.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss") + " -  " + texto);
                sw.Flush();
                sw.Close();

            }
            catch (Exception)
            {


            }
        }

        /// <summary>
        /// Puts ini before texto, separated by a space, and uses a colon after the time. Only texto
        /// is null-guarded; a null ini concatenates as nothing.
        /// </summary>
        public static void WriteLineLog(string ini, string texto)
        {
            try
            {
                if (texto == null)
                    texto = string.Empty;

                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!Directory.Exists(path)) {
                    System.IO.Directory.CreateDirectory(path);
                }
                
                StreamWriter sw = new StreamWriter(path + @"\" + DateTime.Today.ToString("yyyy-dd-MM") + "-log.txt", true, System.Text.Encoding.UTF8);
                sw.WriteLine(DateTime.Today.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToString("HH:mm:ss") + ": " + ini + " " + texto);
                sw.Flush();
                sw.Close();

            }
            catch (Exception)
            {


            }
        }

        public static String getPdfEmBranco() {
            return "";
        }
        /// <summary>
        /// Base64 of a blank one-page PDF, sent in place of the report while a hold applies.
        /// </summary>
        public static String getPdfBase64EmBranco()
        {
            // PdfSharpCore refuses to save a document with no pages, so one empty page is added
            // first.
            using (PdfDocument documento = new PdfDocument())
            using (MemoryStream ms = new MemoryStream())
            {
                documento.AddPage();
                // false keeps the MemoryStream open after saving; both objects are disposed by the
                // using blocks once the bytes are base64-encoded.
                documento.Save(ms, false);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
        public static String PENDENCIA_FINANCEIRA()

        {
            return "PENDENCIA_FINANCEIRA";
        }

        public static String PENDENCIA_DILIGENCIAMENTO()
        {
            return "PENDENCIA_DILIGENCIAMENTO";
        }

        /// <summary>
        /// Returns the start time of the given process as a boxed DateTime, or null when wmic
        /// prints nothing. It launches wmic and blocks until it exits, so Process.Start throws if
        /// wmic cannot be found.
        /// </summary>
        public static object DataInicioProcesso(int processId)
        {
            
            // UseShellExecute must be false for standard output to be redirected and read back.
            Process processo = Process.Start(new ProcessStartInfo()
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                FileName = "wmic",
                Arguments = "process where ProcessID='" + processId.ToString() + "' get CreationDate"
            });

            processo.WaitForExit();
            String V_RETORNO = processo.StandardOutput.ReadToEnd();
            processo.Close();
            // Blank or whitespace-only output leads to the null return below.
            if (V_RETORNO != null && V_RETORNO.TrimStart().TrimEnd().Trim().Length > 0)
            {
                // wmic prints a CreationDate header followed by a value of the form
                // yyyymmddHHMMSS, fractional seconds and a UTC offset. Removing the header and
                // trimming leaves that value, and its first 14 characters are the whole-second
                // timestamp; fewer than 14 would make Substring throw.
                String V_DATA_AUX_PROC = V_RETORNO.Replace("CreationDate", "").TrimStart().TrimEnd().Trim().Substring(0, 14);

                // The digits are split as 4 year, 2 month, 2 day, 2 hour, 2 minute and 2 second,
                // then rejoined as yyyy-MM-dd HH:mm:ss so DateTime.Parse reads them in a fixed
                // order. The offset is discarded, leaving the local clock time wmic reported.
                return DateTime.Parse(V_DATA_AUX_PROC.Substring(0, 4) + "-" + V_DATA_AUX_PROC.Substring(4, 2) + "-" + V_DATA_AUX_PROC.Substring(6, 2) + " " +
                                     V_DATA_AUX_PROC.Substring(8, 2) + ":" + V_DATA_AUX_PROC.Substring(10, 2) + ":" + V_DATA_AUX_PROC.Substring(12, 2));
            }
            return null;

        }


        public static string TIPO_INSERT_LOG_GL()
        {
            return "print_laudo";
        }

        /// <summary>
        /// File name of the concatenation executable; GERALAUDOCONCATENAR returns the same name
        /// without the .exe suffix.
        /// </summary>
        static public String NOMEEXEGERALAUDOCONCATENAR()
        {
            return "geralaudoConcatenar.exe";
        }
        /// <summary>
        /// Static setting with a public setter: null until assigned, and each assignment replaces
        /// the value for every caller in the process.
        /// </summary>
        static public String PATHGERALAUDO
        {
            get; set;

        }
        static public String PATHGERALAUDOCONCATENAR
        {
            get; set;

        }
        /// <summary>
        /// Held as a string, not a bool, so callers must compare its text.
        /// </summary>
        static public String ATIVARHANGFIRE
        {
            get; set;

        }

        /// <summary>
        /// Doubles every single quote so the value stays inside a quoted SQL literal; for example
        /// a'b becomes a''b. Null is returned unchanged and then concatenates into the query as an
        /// empty literal.
        /// </summary>
        private static String EscaparSql(String valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Builds, without running it, a UNION of six SELECTs over rcl joined to smk and osm. Each
        /// branch keeps only rows whose rcl_dthr_atual lies between the two bounds inclusive and
        /// whose smk.SMK_IND_WEB_LAUDO is set. All branches return the same thirteen columns in the
        /// same order, as UNION requires, with id_integracao and id_integracao_item always null. In
        /// five of the six branches rcl_stat is a mapped value, not the stored one.
        /// </summary>
        public static String queryBuscaExamesComStatusAlterado(String dataCorteIni, String dataCorteFin) {
            String query = "";

            // The bounds are pasted into the SQL as text literals, so they must already be in a
            // form the database converts for the comparison; the quotes are doubled first.
            dataCorteIni = EscaparSql(dataCorteIni);
            dataCorteFin = EscaparSql(dataCorteFin);

            // Branch one: stored status A or X, reported as A.
            query =  " select rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod , osm_str, rcl_pac, 'A' rcl_stat, null id_integracao, null id_integracao_item, osm_click_prot_id protocol_identifier, osm_click_prot_senha protocol_password, rcl.rcl_dthr_lib, rcl_tpcod from rcl  ";
            query += " inner join smk on ( rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo) ";
            query += " inner join osm on (rcl.rcl_osm_serie = osm.osm_serie and rcl.rcl_osm = osm.osm_num) ";
            query += " where (1=1) ";


            query += " and rcl.rcl_dthr_atual >= '"+dataCorteIni+"' and rcl.rcl_dthr_atual <= '" + dataCorteFin + "'"; 

            query += "   and rcl.rcl_stat IN ('A', 'X') ";
            query += "   and smk.SMK_IND_WEB_LAUDO is not null ";
            // Change test used by the branches: a row qualifies when no history row exists for its
            // serie, os and smm, or when the latest history row for that key (highest rcl_c_seq)
            // holds a status different from the stored rcl.rcl_stat. The comparison uses the
            // stored status, not the mapped one, so an X row whose latest history status is A
            // qualifies even though it is reported as A.
            query += "   and (not EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita ";
            query += " 	  		 where rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rcl_c_smm_num = rcl.rcl_smm ) ";
            query += " 			or EXISTS (select 1  ";
            query += " 					  from rcl_status_clickvita rc ";
            query += " 			  		 where rc.rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 			  		   and rc.rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 			  		   and rc.rcl_c_smm_num = rcl.rcl_smm  ";
            query += " 			  		   and rc.rcl_c_rcl_stat <> rcl.rcl_stat ";
            query += " 			  		   and rc.rcl_c_seq = (select max(rcl_c_seq) from rcl_status_clickvita rcAux  ";
            query += " 			  		   						where rc.rcl_c_osm_serie = rcAux.rcl_c_osm_serie  ";
            query += " 			  		   						and rc.rcl_c_osm_num = rcAux.rcl_c_osm_num  ";
            query += " 			  		   						and rc.rcl_c_smm_num = rcAux.rcl_c_smm_num) ) ) ";

            // UNION, not UNION ALL, removes identical rows, so a row matched by two branches with
            // equal columns appears only once.
            query += " union ";


            // Branch two: stored status R with an rpe row marked rpe_ind_nova_amostra = 'N',
            // reported as A. The inner join drops R rows that have no such rpe row.
            query += " select rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod , osm_str, rcl_pac, 'A' rcl_stat, null id_integracao, null id_integracao_item, osm_click_prot_id protocol_identifier, osm_click_prot_senha protocol_password, rcl.rcl_dthr_lib, rcl_tpcod from rcl  ";
            query += " inner join smk on ( rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo) ";
            query += " inner join osm on (rcl.rcl_osm_serie = osm.osm_serie and rcl.rcl_osm = osm.osm_num) ";
            query += " inner join rpe on (rcl.rcl_osm_serie = rpe.rpe_osm_serie AND rcl.rcl_osm = rpe.rpe_osm_num AND rcl.rcl_smm = rpe.rpe_smm_num AND rpe.rpe_ind_nova_amostra = 'N') ";
            query += " where (1=1) ";


            query += " and rcl.rcl_dthr_atual >= '" + dataCorteIni + "' and rcl.rcl_dthr_atual <= '" + dataCorteFin + "'";

            query += "   and rcl.rcl_stat = 'R' ";
            query += "   and smk.SMK_IND_WEB_LAUDO is not null ";
            query += "   and (not EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita ";
            query += " 	  		 where rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rcl_c_smm_num = rcl.rcl_smm ) ";
            query += " or EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita rc ";
            query += " 	  		 where rc.rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rc.rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rc.rcl_c_smm_num = rcl.rcl_smm  ";
            query += " 	  		   and rc.rcl_c_rcl_stat <> rcl.rcl_stat ";
            query += " 			   and rc.rcl_c_seq = (select max(rcl_c_seq) from rcl_status_clickvita rcAux  ";
            query += " 			  		   				where rc.rcl_c_osm_serie = rcAux.rcl_c_osm_serie  ";
            query += " 			  		   				and rc.rcl_c_osm_num = rcAux.rcl_c_osm_num  ";
            query += " 			  		   				and rc.rcl_c_smm_num = rcAux.rcl_c_smm_num) ) ) ";

            query += " union ";

            // Branch three: X rows with rcl_ind_avaliado = 'S', reported as A. These rows also
            // satisfy branch one with identical columns, so UNION keeps a single copy.
            query += " select rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod , osm_str, rcl_pac, 'A' rcl_stat, null id_integracao, null id_integracao_item, osm_click_prot_id protocol_identifier, osm_click_prot_senha protocol_password, rcl.rcl_dthr_lib, rcl_tpcod from rcl  ";
            query += " inner join smk on ( rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo) ";
            query += " inner join osm on (rcl.rcl_osm_serie = osm.osm_serie and rcl.rcl_osm = osm.osm_num) ";
            query += " where (1=1) ";


            query += " and rcl.rcl_dthr_atual >= '" + dataCorteIni + "' and rcl.rcl_dthr_atual <= '" + dataCorteFin + "'";

            query += "   and (rcl.rcl_stat = 'X' and rcl.rcl_ind_avaliado = 'S') ";
            query += "   and smk.SMK_IND_WEB_LAUDO is not null ";
            query += "   and (not EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita ";
            query += " 	  		 where rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rcl_c_smm_num = rcl.rcl_smm ) ";
            query += " or EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita rc ";
            query += " 	  		 where rc.rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rc.rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rc.rcl_c_smm_num = rcl.rcl_smm  ";
            query += " 	  		   and rc.rcl_c_rcl_stat <> rcl.rcl_stat ";
            query += " 			   and rc.rcl_c_seq = (select max(rcl_c_seq) from rcl_status_clickvita rcAux  ";
            query += " 			  		  				where rc.rcl_c_osm_serie = rcAux.rcl_c_osm_serie  ";
            query += " 			  		   				and rc.rcl_c_osm_num = rcAux.rcl_c_osm_num  ";
            query += " 			  		   				and rc.rcl_c_smm_num = rcAux.rcl_c_smm_num) ) ) ";


            query += " union ";

            // Branch four: stored status P, the only branch that returns rcl_stat exactly as
            // stored.
            query += " select rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod , osm_str, rcl_pac, rcl_stat, null id_integracao, null id_integracao_item, osm_click_prot_id protocol_identifier, osm_click_prot_senha protocol_password, rcl.rcl_dthr_lib, rcl_tpcod from rcl  ";
            query += " inner join smk on ( rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo) ";
            query += " inner join osm on (rcl.rcl_osm_serie = osm.osm_serie and rcl.rcl_osm = osm.osm_num) ";
            query += " where (1=1) ";


            query += " and rcl.rcl_dthr_atual >= '" + dataCorteIni + "' and rcl.rcl_dthr_atual <= '" + dataCorteFin + "'";


            query += "   and rcl.rcl_stat = 'P' ";
            query += "   and smk.SMK_IND_WEB_LAUDO is not null ";
            query += "   and (not EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita ";
            query += " 	  		 where rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rcl_c_smm_num = rcl.rcl_smm ) ";
            query += " or EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita rc ";
            query += " 	  		 where rc.rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rc.rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rc.rcl_c_smm_num = rcl.rcl_smm  ";
            query += " 	  		   and rc.rcl_c_rcl_stat <> rcl.rcl_stat ";
            query += " 			   and rc.rcl_c_seq = (select max(rcl_c_seq) from rcl_status_clickvita rcAux  ";
            query += " 			  		   				where rc.rcl_c_osm_serie = rcAux.rcl_c_osm_serie  ";
            query += " 			  		   				and rc.rcl_c_osm_num = rcAux.rcl_c_osm_num  ";
            query += " 			  		   				and rc.rcl_c_smm_num = rcAux.rcl_c_smm_num) ) ) ";

            query += " union ";

            // Branch five: stored status R with an rpe row marked rpe_ind_nova_amostra = 'S',
            // reported as P. An R row with rpe rows of both kinds comes out twice, once as A and
            // once as P, because the rows differ in rcl_stat.
            query += " select rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod , osm_str, rcl_pac, 'P' rcl_stat, null id_integracao, null id_integracao_item, osm_click_prot_id protocol_identifier, osm_click_prot_senha protocol_password, rcl.rcl_dthr_lib, rcl_tpcod from rcl  ";
            query += " inner join smk on ( rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo) ";
            query += " inner join osm on (rcl.rcl_osm_serie = osm.osm_serie and rcl.rcl_osm = osm.osm_num) ";
            query += " inner join rpe on (rcl.rcl_osm_serie = rpe.rpe_osm_serie AND rcl.rcl_osm = rpe.rpe_osm_num AND rcl.rcl_smm = rpe.rpe_smm_num AND rpe.rpe_ind_nova_amostra = 'S') ";
            query += " where (1=1) ";


            query += " and rcl.rcl_dthr_atual >= '" + dataCorteIni + "' and rcl.rcl_dthr_atual <= '" + dataCorteFin + "'";


            query += "   and rcl.rcl_stat = 'R' ";
            query += "   and smk.SMK_IND_WEB_LAUDO is not null ";
            query += "   and (not EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita ";
            query += " 	  		 where rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rcl_c_smm_num = rcl.rcl_smm ) ";
            query += " or EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita rc ";
            query += " 	  		 where rc.rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rc.rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rc.rcl_c_smm_num = rcl.rcl_smm  ";
            query += " 	  		   and rc.rcl_c_rcl_stat <> rcl.rcl_stat ";
            query += " 			   and rc.rcl_c_seq = (select max(rcl_c_seq) from rcl_status_clickvita rcAux  ";
            query += " 			  		   				where rc.rcl_c_osm_serie = rcAux.rcl_c_osm_serie  ";
            query += " 			  		   				and rc.rcl_c_osm_num = rcAux.rcl_c_osm_num  ";
            query += " 			  		   				and rc.rcl_c_smm_num = rcAux.rcl_c_smm_num) ) ) ";

            query += " union ";

            // Branch six: stored status C, reported as D.
            query += " select rcl_osm_serie, rcl_osm, rcl_smm, rcl_cod , osm_str, rcl_pac, 'D' rcl_stat, null id_integracao, null id_integracao_item, osm_click_prot_id protocol_identifier, osm_click_prot_senha protocol_password, rcl.rcl_dthr_lib, rcl_tpcod from rcl  ";
            query += " inner join smk on ( rcl.rcl_cod = smk.smk_cod and rcl.rcl_tpcod = smk.smk_tipo) ";
            query += " inner join osm on (rcl.rcl_osm_serie = osm.osm_serie and rcl.rcl_osm = osm.osm_num) ";
            query += " where (1=1) ";


            query += " and rcl.rcl_dthr_atual >= '" + dataCorteIni + "' and rcl.rcl_dthr_atual <= '" + dataCorteFin + "'";


            query += "   and rcl.rcl_stat = 'C' ";
            query += "   and smk.SMK_IND_WEB_LAUDO is not null ";
            // This branch has no NOT EXISTS alternative. A C row qualifies only when history
            // exists and the latest entry differs from C, so a C row with no history is never
            // selected.
            query += "   and EXISTS (select 1  ";
            query += " 			  from rcl_status_clickvita rc ";
            query += " 	  		 where rc.rcl_c_osm_serie = rcl.rcl_osm_serie ";
            query += " 	  		   and rc.rcl_c_osm_num = rcl.rcl_osm  ";
            query += " 	  		   and rc.rcl_c_smm_num = rcl.rcl_smm  ";
            query += " 	  		   and rc.rcl_c_rcl_stat <> rcl.rcl_stat ";
            query += " 			   and rc.rcl_c_seq = (select max(rcl_c_seq) from rcl_status_clickvita rcAux  ";
            query += " 			  		   				where rc.rcl_c_osm_serie = rcAux.rcl_c_osm_serie  ";
            query += " 			  		   				and rc.rcl_c_osm_num = rcAux.rcl_c_osm_num  ";
            query += " 			  		   				and rc.rcl_c_smm_num = rcAux.rcl_c_smm_num) ) ";

            // Returns plain SQL text; executing it and reading the rows is up to the caller.
            return query;
        }

        public static String VERSAOINTEGRACAO()
        {
            return "02.00.00";
        }

        public static String GERALAUDO()
        {
            return "geralaudo";
        }
        public static String GERALAUDOCONCATENAR()
        {
            return "geralaudoConcatenar";
        }

    }
}
