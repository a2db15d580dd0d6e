/*
 * Carries payloadEnvio and payloadRetorno as plain strings, along with status and acao.
 */
namespace Resultado.TELBELOR.Entidade
{
    public class ProcessarRequest
    {
        public string payloadEnvio { get; set; }
        public string payloadRetorno { get; set; }
        public string status { get; set; }
        public string acao { get; set; }
    }
}
