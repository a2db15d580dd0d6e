/*
 * Root exam object with nested modality, revenue, groups, requesters, performers and information.
 * codeLOINC is typed object, so a JSON string, number, null or nested object binds to it without a
 * conversion error.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Exam
    {
        public string id { get; set; }
        public string codeTUSS { get; set; }
        public object codeLOINC { get; set; }
        public string status { get; set; }
        public string description { get; set; }
        public string performedAt { get; set; }
        public string deliveredAt { get; set; }
        public Modality modality { get; set; }
        public Revenue revenue { get; set; }
        public List<Group> groups { get; set; }
        public List<Requester> requesters { get; set; }
        public List<Performer> performers { get; set; }
        public Information information { get; set; }
    }
}
