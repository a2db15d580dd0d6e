/*
 * Issues a signed JWT bearer token. The client id and secret must first pass
 * UserInformationService, and the requested role must equal the configured "Role" value. The token
 * carries the client id as its name claim and the role as its role claim, expires after 120
 * minutes, and is signed with HMAC-SHA256 using the configured "Secret".
 */
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.servico;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace Resultado.Api.Service
{
    public class TokenService
    {
        private readonly IConfiguration _configuration;
        private readonly UserInformationService _userInformationService;

        public TokenService(IConfiguration configuration, UserInformationService userInformationService)
        {
            _configuration = configuration;
            _userInformationService = userInformationService;
        }

        public AutenticaResponse GenerateToken(AutenticaRequest request)
        {
            var usuarioValido = _userInformationService.GetUserInformation(request.client_id, request.client_secret);
            if (!usuarioValido)
            {
                // Bad id or secret and bad role both throw, with messages that differ only by the
                // "[4]" suffix.
                throw new Exception("Dados de autenticação inválidos[4]!");
            }
            // An exact, case-sensitive match against configuration.
            if (!request.role.Equals(_configuration.GetValue<string>("Role")))
            {
                throw new Exception("Dados de autenticação inválidos!");
            }

            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
            // The secret is ASCII-encoded, so non-ASCII characters in it become '?' bytes in the
            // key.
            var key = Encoding.ASCII.GetBytes(_configuration.GetValue<string>("Secret"));

            // The Role claim is what the Authorize(Roles = "integracaoTorteTo") attributes on the
            // controller endpoints are matched against.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new Claim[]
                {
                    new Claim(ClaimTypes.Name, request.client_id),
                    new Claim(ClaimTypes.Role, request.role)
                }),
                Expires = DateTime.UtcNow.AddMinutes(120),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            var tokenSerialized = tokenHandler.WriteToken(token);

            // 7200 seconds equals the 120 minutes in Expires; change both together.
            return new AutenticaResponse
            {
                access_token = tokenSerialized,
                expires_in = 7200,
                token_type = "Bearer"
            };
        }
    }
}
