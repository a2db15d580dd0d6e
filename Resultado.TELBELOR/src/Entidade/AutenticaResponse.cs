/*
 * Holds access_token and token_type strings with an integer expires_in.
 */
namespace Resultado.TELBELOR.Entidade
{
    public class AutenticaResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string token_type { get; set; }
    }
}
