/*
 * Identifies an entry by serie, os and smm strings.
 */
namespace Resultado.TELBELOR.Entidade
{
    public class ResetRequest
    {
        public string serie {get;set;}
        public string os { get; set; }
        public string smm { get; set; }
    }
}
