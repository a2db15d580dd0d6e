/*
 * Json.NET binds the lowercase keys osmserie, osmnum, smmnum, rcl_dthr and sreenvio to these
 * properties. rcl_dthr is parsed into a DateTimeOffset, which keeps any offset present in the
 * text, and a missing key leaves the default value.
 */
using System;
using Newtonsoft.Json.Serialization;

namespace Resultado.TELBELOR.Entidade
{
    public class ParametrosGeraLaudo
    {
        [Newtonsoft.Json.JsonPropertyAttribute("osmserie")]
        public string Osmserie { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("osmnum")]
        public string Osmnum { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("smmnum")]
        public string Smmnum { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("rcl_dthr")]
        public DateTimeOffset RclDthr { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("sreenvio")]
        public string Sreenvio { get; set; }


    }

}
