/*
 * Id and name strings, nested inside Insurance.
 */
using Newtonsoft.Json;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Provider
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
