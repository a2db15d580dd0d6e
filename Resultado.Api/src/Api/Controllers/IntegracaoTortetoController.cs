using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.servico;
using System;

namespace Resultado.Api.Controllers
{
    /// <summary>
    /// Endpoints for partners holding the integracaoTorteTo role, taken from the token issued by
    /// /autenticar.
    /// </summary>
    [ApiExplorerSettings(GroupName = "Integração")]
    [ApiController]
    [Route("atualizar-status")]
    public class IntegracaoTortetoController : ControllerBase
    {
        private readonly AtualizarStatusService _atualizarStatusService;
        private readonly IConfiguration _configuration;
        private readonly IInsereLaudoNaFila _insereLaudoNaFila;

        public IntegracaoTortetoController(AtualizarStatusService atualizarStatusService, IConfiguration configuration, IInsereLaudoNaFila insereLaudoNaFila)
        {
            _atualizarStatusService = atualizarStatusService;
            _configuration = configuration;
            _insereLaudoNaFila = insereLaudoNaFila;
        }

        /// <summary>
        /// 
        /// Api para receber a requisição do valor do status.
        /// 
        /// Autenticação JWT: é preenchido o access_token retornado pelo método /Autenticar também no cabeçalho de Authentication com a Palavra Bearer. 
        /// Exemplo no cabeçalho Authorization: Bearer token
        /// 
        /// 
        /// </summary>
        /// <remarks>
        /// <br/>
        /// Request exemplo
        ///     POST /
        ///     "id": 320000118,
        ///     "item_id": 81439343,
        ///     "status": 98
        /// </remarks>
        /// <response code="200">Retorno em caso de sucesso.</response>
        /// <response code="400">Retorno caso ocorra erro.</response>
        [HttpPost]
        [Authorize(Roles = "integracaoTorteTo")]
        [Route("laudo")]
        public IActionResult Execute([FromBody] AtualizarStatusRequest request)
        {
            try
            {
                // The configured user is read now and passed into the job, so the value fixed at
                // enqueue time is what the job uses.
                string usuario = _configuration.GetValue<string>("UsuarioSmart");
                string jobId = "";

                // Hangfire serializes the call and its arguments; the status update runs later in
                // a background worker, not in this request.
                jobId = Hangfire.BackgroundJob.Enqueue(() => _atualizarStatusService.AtualizarStatus(request.id, request.item_id, request.status, usuario));

                // A job id of zero length is treated as failure to enqueue and answered with 400.
                if (jobId.Length > 0)
                {
                    return Ok("Dados recebidos e adicionados na fila para processamento. Id:" + jobId);
                }

                return BadRequest("Problema ao adicionar dados na fila para processamento.");
            }
            catch (Exception ex)
            {
                return BadRequest("Problema ao adicionar dados na fila para processamento. " + ex.Message);
            }
        }


        /// <summary>
        /// 
        /// Api para resetar um laudo na fila de processamento, onde serie, os e smm devem ser passados como queryparams.
        /// 
        /// </summary>
        /// <remarks>
        /// <br/>
        /// Request exemplo
        ///     GET /reset?serie=320000118&amp;os=81439343&amp;smm=98
        /// </remarks>
        /// <response code="200">Retorno em caso de sucesso.</response>
        /// <response code="400">Retorno caso ocorra erro.</response>
        [HttpGet]
        [Authorize(Roles = "integracaoTorteTo")]
        [Route("reset")]
        public IActionResult ExecuteReset([FromQuery] ResetRequest request)
        {
            try
            {
                // The call runs synchronously in this request; success only means it returned
                // without throwing.
                _insereLaudoNaFila.ResetGet(request.serie, request.os, request.smm);
                return Ok("Requisicao recebida");

            }
            catch (Exception ex)
            {
                return BadRequest("Problema ao resetar. " + ex.Message);
            }
        }

        [HttpGet]
        [Authorize(Roles = "integracaoTorteTo")]
        [Route("reset-arquivos-integracao")]
        public IActionResult ResetArquivosIntegracaoTorteto([FromQuery] ResetRequest request)
        {
            try
            {
                _insereLaudoNaFila.ResetArquivosIntegracaoClickvita(request.serie, request.os, request.smm);
                return Ok("Requisicao recebida");

            }
            catch (Exception ex)
            {
                return BadRequest("Problema ao resetar. " + ex.Message);
            }
        }

        [HttpGet]
        [Authorize(Roles = "integracaoTorteTo")]
        [Route("reset-fila-rcl")]
        public IActionResult ResetFilaRclTorteto([FromQuery] ResetRequest request)
        {
            try
            {
                _insereLaudoNaFila.ResetFilaRclClickvita(request.serie, request.os, request.smm);
                return Ok("Requisicao recebida");

            }
            catch (Exception ex)
            {
                return BadRequest("Problema ao resetar. " + ex.Message);
            }
        }
    }
}
