/*
 * Links an Exam Requester with that requester's report data, type and status strings.
 */
using Resultado.TELBELOR.Entidade.Receiver;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class ReportsRequester
    {
        public Requester requester { get; set; }
        public string data { get; set; }
        public string type { get; set; }
        public string status { get; set; }
    }
}
