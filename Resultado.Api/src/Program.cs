/*
 * Configures and starts the web API. The EnvioRetroativo setting picks which Hangfire PostgreSQL
 * connection string is used. That string goes to the database setup call, the Hangfire storage and
 * the Hangfire server. The report-queue services are registered with one shared record cap. JWT
 * bearer authentication, one Swagger document per group and a credential-checked Hangfire
 * dashboard are then wired in, in an order the middleware pipeline depends on.
 */
using System.Linq;
using System.Text;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;
using Resultado.Api;
using Resultado.Api.Middleware;
using Resultado.Api.Service;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.servico;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

// Every read of the services is capped by QuantidadeRegistros, as the Monitor's Worker sets it.
var quantidadeRegistros = string.IsNullOrEmpty(config["QuantidadeRegistros"]) ? 50 : int.Parse(config["QuantidadeRegistros"]);
// Only the exact value "S" selects HangfireConnectionRetroativo. A missing setting, or "s", falls
// back to HangfireConnection.
var hangFireConnectionString = config["EnvioRetroativo"] == "S" ? config.GetConnectionString("HangfireConnectionRetroativo") : config.GetConnectionString("HangfireConnection");
// This runs before the builder is built, so the database setup happens before Hangfire storage is
// registered on the same connection string.
new PostGresService().InicializaBanco(hangFireConnectionString, "N");

builder.Services.AddScoped<IConexaoDB, ConexaoDB>();
builder.Services.AddScoped<UserInformationService>();
builder.Services.AddScoped<TokenService>();
builder.Services.AddScoped<AtualizarStatusService>();
builder.Services.AddScoped<StatusApiService>();
builder.Services.AddScoped<SmartUtilService>();
// These factories exist because QuantidadeRegistros is set after construction, through an object
// initializer. The default constructor registration could not set it.
builder.Services.AddScoped<IInsereLaudoNaFila>(p => new InsereLaudoNaFilaService(p.GetRequiredService<IConexaoDB>()) { QuantidadeRegistros = quantidadeRegistros });
builder.Services.AddScoped<IProcessaLaudo>(p => new ProcessaLaudoServico(p.GetRequiredService<IConexaoDB>()) { QuantidadeRegistros = quantidadeRegistros });
builder.Services.AddScoped<IEnviaLaudo>(p => new EnviarLaudoServico(p.GetRequiredService<IConexaoDB>(), p.GetRequiredService<SmartUtilService>()) { QuantidadeRegistros = quantidadeRegistros });
builder.Services.AddScoped<LaudoService>();
builder.Services.AddScoped<PostGresService>();
builder.Services.AddControllers();

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(opcoes =>
{
    // Only the signing key is checked, and issuer and audience are accepted from any token. The
    // key is the ASCII bytes of Secret, and a missing Secret makes GetBytes throw.
    opcoes.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(config["Secret"])),
        ValidateIssuer = false,
        ValidateAudience = false
    };
});
builder.Services.AddAuthorization();

builder.Services.AddHangfire(h => h.UsePostgreSqlStorage(opcoes => opcoes.UseNpgsqlConnection(hangFireConnectionString)));
builder.Services.AddHangfireServer();

// One document for each ApiExplorer group of the controllers; /autenticar has none and shows in
// every document.
var grupos = new[] { "Integração", "Status" };
builder.Services.AddSwaggerGen(opcoes =>
{
    foreach (var grupo in grupos)
    {
        opcoes.SwaggerDoc(grupo, new OpenApiInfo { Title = "Resultado.Api - " + grupo, Version = grupo });
    }
});

var app = builder.Build();

app.UseSwaggerAuthorized();
app.UseSwagger();
app.UseSwaggerUI(opcoes =>
{
    foreach (var grupo in grupos)
    {
        // The path segment must equal the SwaggerDoc name, for example
        // "/swagger/Status/swagger.json".
        opcoes.SwaggerEndpoint("/swagger/" + grupo + "/swagger.json", grupo);
    }
});
// Authentication has to come before authorization, or authorization sees no user.
app.UseAuthentication();
app.UseAuthorization();
// Each child of HangfireUsers supplies one Username/Password pair. An empty section gives an empty
// list.
app.UseHangfireDashboard("/hangfire", new DashboardOptions
{
    Authorization = new[] { new DashboardAuthorization(config.GetSection("HangfireUsers").GetChildren()
        .Select(u => new HangfireUserCredentials { Username = u["Username"], Password = u["Password"] }).ToList()) }
});
app.MapControllers();
app.IniciaJobsHangFire();
app.Run();
