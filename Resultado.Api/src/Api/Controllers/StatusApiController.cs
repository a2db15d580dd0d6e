using Microsoft.AspNetCore.Mvc;
using Resultado.TELBELOR.Modelos;
using Resultado.TELBELOR.servico;
using System;

namespace Resultado.Api.Controllers
{

    /// <summary>
    /// Api para verificar o status atual do servico integrador
    /// </summary>
    [ApiExplorerSettings(GroupName = "Status")]
    [Route("status-api")]
    [ApiController]
    public class StatusApiController : ControllerBase
    {
        private readonly StatusApiService _statusApiService;
        public StatusApiController(StatusApiService statusApiService)
        {
            _statusApiService = statusApiService;
        }


        /// <summary>
        /// 
        /// Api para verificar o status atual do servico integrador. Retorna "Estou funcionando." caso haja conexao com o banco de dados do smart.
        /// ou retorna "Sem conexao com o banco de dados." caso não haja conexão.
        /// 
        /// </summary>
        /// <response code="200">Retorno em caso de sucesso.</response>
        /// <response code="400">Retorno caso ocorra erro.</response>
        [HttpGet]
        public IActionResult Execute()
        {
            // Both a reachable and an unreachable database answer 200; only the text differs, so
            // health checks must inspect the body.
            try
            {
                if (_statusApiService.VerificarStatus())
                {
                    return Ok("Estou funcionando.");
                }
                else
                {
                    return Ok("Sem conexao com o banco de dados.");
                }
            }
            catch (Exception ex)
            {
                // Only an exception thrown by the check itself turns into 400.
                return BadRequest(ex.Message);
            }
        }

        [Route("versao")]
        [HttpGet]
        public IActionResult Versao()
        {
            try
            {
                string versao = Constantes.VERSAOINTEGRACAO();

                return Ok("Versão: " + versao);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
