/*
 * Pairs an Id and OsSmmNUm with rcl_dthr_lib and a json string kept as raw text.
 */
using System.ComponentModel.DataAnnotations.Schema;


namespace Resultado.TELBELOR.Entidade
{
    public class ItemOs
    {
        public string Id { get; set; }
        public string OsSmmNUm { get; set; }
        public string rcl_dthr_lib { get; set; }
        public string json { get; set; }
    }
}
