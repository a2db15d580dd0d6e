/*
 * Id, name, an object-typed email accepting any JSON value, a license and phones, where Phone
 * resolves to this namespace's type.
 */
using System.Collections.Generic;
using Resultado.TELBELOR.Entidade.Receiver;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Requester
    {
        public string id { get; set; }
        public string name { get; set; }
        public object email { get; set; }
        public List<Phone> phones { get; set; }
        public License license { get; set; }
    }
}
