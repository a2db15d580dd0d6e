/*
 * Exam header with an id, the Exam Institution and requestedAt kept as text.
 */
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Header
    {
        public string id { get; set; }
        public Institution institution { get; set; }
        public string requestedAt { get; set; }
    }
}
