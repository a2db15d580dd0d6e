/*
 * Insurance id and name strings with a nested Provider.
 */
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Insurance
    {
        public string id { get; set; }
        public string name { get; set; }
        public Provider provider { get; set; }
    }
}
