/*
 * Plain property bag: an integer id with string item_id and status values.
 */
namespace Resultado.TELBELOR.Entidade
{
    public class AtualizarStatusRequest
    {
        public int id { get; set; }
        public string item_id { get; set; }
        public string status { get; set; }
    }
}
