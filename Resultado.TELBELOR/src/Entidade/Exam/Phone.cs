/*
 * A single number string; inside this namespace it takes precedence over the imported Receiver
 * Phone.
 */
using Resultado.TELBELOR.Entidade.Receiver;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Phone
    {
        public string number { get; set; }
    }
}
