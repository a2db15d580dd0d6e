/*
 * License type and number strings together with a nested state value.
 */
using Newtonsoft.Json;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class License
    {
        public string type { get; set; }
        public string number { get; set; }
        public State state { get; set; }
    }
}
