/*
 * Only an id string, so a group is referenced by id alone.
 */
using Newtonsoft.Json;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Group
    {
        public string id { get; set; }
    }
}
