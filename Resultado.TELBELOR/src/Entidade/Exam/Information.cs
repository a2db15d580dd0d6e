/*
 * Groups a report, an optional image and per-requester reports; Json.NET leaves a null image out
 * when serializing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resultado.TELBELOR.Entidade.Exam
{
    public class Information
    {
        public Report report { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Image image { get; set; }
        public List<ReportsRequester> reportsRequesters { get; set; }
    }
}
