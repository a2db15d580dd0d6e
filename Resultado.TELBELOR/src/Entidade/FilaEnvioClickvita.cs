/*
 * Property bag for one queued send entry in which every field, dates and codes included, is a
 * string, so values travel as text without conversion. It brings together the OsSerie, OsNum and
 * OsSmmNUm keys, RclCod and RclTpCod, pac_cod, the integration ids, protocol credentials, status,
 * arquivo, several timestamps, obs, tipo and rcl_ret_num.
 */
using System.ComponentModel.DataAnnotations.Schema;


namespace Resultado.TELBELOR.Entidade
{
    public class FilaEnvioClickvita
    {
        public string Id { get; set; }
        public string OsSerie { get; set; }
        public string OsNum { get; set; }
        public string OsSmmNUm { get; set; }
        public string RclCod { get; set; }
        public string RclTpCod { get; set; }
        public string OsStr { get; set; }
        public string pac_cod { get; set; }
        public string status { get; set; } 
        public string arquivo { get; set; } 
        public string id_integracao { get; set; }
        public string id_integracao_item { get; set; }
        public string protocol_identifier { get; set; }
        public string protocol_password { get; set; }
        public string rcl_dthr_lib  { get; set; }
        public string dt_reg { get; set; }
        public string dt_integracao { get; set; }
        public string obs { get; set; }
        public string tipo { get; set; }

        public string rcl_ret_num { get; set; }
    }
}
