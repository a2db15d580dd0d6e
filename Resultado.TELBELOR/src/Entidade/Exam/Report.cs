/*
 * Type, data and status of a report, all carried as strings.
 */
namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Report
    {
        public string type { get; set; }
        public string data { get; set; }
        public string status { get; set; }
    }
}
