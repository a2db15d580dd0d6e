/*
 * Plain property bag of client_id, client_secret and role strings.
 */
namespace Resultado.TELBELOR.Entidade
{
    public class AutenticaRequest
    {
        public string client_id {get;set;}
        public string client_secret {get;set;}
        public string role {get;set;}
    }
}
