/*
 * Wraps a single accessCode string and nothing else.
 */
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Image
    {
        public string accessCode { get; set; }
    }
}
