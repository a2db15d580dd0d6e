/*
 * Same shape as Requester: id, name, an object-typed email that accepts any JSON value, phones of
 * this namespace and a license.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Performer
    {
        public string id { get; set; }
        public string name { get; set; }
        public object email { get; set; }
        public List<Phone> phones { get; set; }
        public License license { get; set; }
    }
}
