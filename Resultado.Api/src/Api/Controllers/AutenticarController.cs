/*
 * Handles POST requests to autenticar by passing the body to the injected token service, answering
 * 200 with the issued token, or with the exception message when issuing fails.
 */
using Microsoft.AspNetCore.Mvc;
using Resultado.Api.Service;
using Resultado.TELBELOR.Entidade;
using System;

namespace Resultado.Api.Controllers
{
    [Route("autenticar")]
    [ApiController]
    public class AutenticarController : ControllerBase
    {
        private readonly TokenService _autenticarService;

        public AutenticarController(TokenService autenticarService)
        {
            _autenticarService = autenticarService;
        }

        /// <summary>
        /// On success the response body carries access_token, expires_in of 7200 seconds and
        /// token_type Bearer, as built by the token service.
        /// </summary>
        [HttpPost]
        public IActionResult Execute([FromBody] AutenticaRequest request)
        {
            try
            {
                // Any exception, including rejected credentials, is returned as 404 with its
                // message rather than 401.
                return Ok(_autenticarService.GenerateToken(request));
            }
            catch (Exception ex)
            {
                return NotFound(ex.Message);
            }
        }
    }
}
