/*
 * Adds an IApplicationBuilder extension that inserts SwaggerBasicAuthMiddleware into the request
 * pipeline wherever UseSwaggerAuthorized is called.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Resultado.Api.Middleware;


public static class SwaggerAuthorizeExtensions
{
    public static IApplicationBuilder UseSwaggerAuthorized(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<SwaggerBasicAuthMiddleware>();
    }
}
