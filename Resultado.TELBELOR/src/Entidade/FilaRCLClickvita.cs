/*
 * Text-only property bag keyed by OsSerie, OsNum and OsSmmNUm, carrying RclCod, OsStr, pac_cod,
 * dtht and two separate status fields, status_Rcl and status_fila.
 */
using System.ComponentModel.DataAnnotations.Schema;


namespace Resultado.TELBELOR.Entidade
{
    public class FilaRCLClickvita
    {
        public string Id { get; set; }
        public string OsSerie { get; set; }
        public string OsNum { get; set; }
        public string OsSmmNUm { get; set; }
        public string RclCod { get; set; }
        public string OsStr { get; set; }
        public string pac_cod { get; set; }
        public string dtht { get; set; }
        
        public string status_Rcl { get; set; } 
        public string status_fila { get; set; }                  

    }
}
