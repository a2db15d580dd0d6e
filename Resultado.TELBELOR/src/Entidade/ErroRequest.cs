/*
 * Error payload shape: timestamp, status and message as strings, plus an errors list of strings.
 */
using System.Collections.Generic;

namespace Resultado.TELBELOR.Entidade
{
    public class ErroRequest
    {
        public string timestamp { get; set; }
        public string status { get; set; }
        public string message { get; set; }
        public List<string> errors { get; set; }
    }
}
