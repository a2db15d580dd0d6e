/*
 * Pair of token and unitID strings, the same shape as Receiver.Institution.
 */
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Institution
    {
        public string token { get; set; }
        public string unitID { get; set; }
    }
}
