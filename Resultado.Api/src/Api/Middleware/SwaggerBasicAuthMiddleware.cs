/*
 * Requires Basic credentials for requests under /swagger and passes every other request straight
 * to the next middleware. The decoded user and password must equal two fixed strings, compared
 * ordinally. Without a match it sets 401 with a WWW-Authenticate: Basic header and ends the
 * pipeline without calling next.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Resultado.Api.Middleware
{
    public class SwaggerBasicAuthMiddleware
    {
        private readonly RequestDelegate next;

        public SwaggerBasicAuthMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Matches whole path segments: /swagger and /swagger/index.html qualify, /swaggerui
            // does not.
            if (context.Request.Path.StartsWithSegments("/swagger"))
            {
                string authHeader = context.Request.Headers["Authorization"];
                // The scheme check is case-sensitive and needs the trailing space, so "basic xyz"
                // is challenged.
                if (authHeader != null && authHeader.StartsWith("Basic "))
                {
                    var header = AuthenticationHeaderValue.Parse(authHeader);
                    var inBytes = Convert.FromBase64String(header.Parameter);
                    var credentials = Encoding.UTF8.GetString(inBytes).Split(':');
                    var username = credentials[0];
                    var password = credentials[1];

                    if (username.Equals("smart") && password.Equals("SWAGGER_PASSWORD_PLACEHOLDER"))
                    {
                        await next.Invoke(context).ConfigureAwait(false);
                        return;
                    }
                }

                // Next is not invoked on this path, so the response ends with the 401 and an empty
                // body.
                context.Response.Headers["WWW-Authenticate"] = "Basic";
                context.Response.StatusCode = 401;
            }
            else
            {
                await next.Invoke(context).ConfigureAwait(false);
            }
        }
    }
}
