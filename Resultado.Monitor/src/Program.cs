/*
 * Builds a generic host whose background service is the Worker, built from the command-line
 * arguments and a logger, and registers the database and other services as scoped. It then assigns
 * a logger to the static UtilSmart class before running the host until shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.servico;

class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddSingleton<Resultado.Monitor.Worker>(provider => new Resultado.Monitor.Worker(args, provider.GetRequiredService<ILogger<Resultado.Monitor.Worker>>()));
        // Resolves the singleton registered above, so the hosted service and any direct Worker
        // consumer share one instance.
        builder.Services.AddHostedService<Resultado.Monitor.Worker>(provider => provider.GetRequiredService<Resultado.Monitor.Worker>());
        builder.Services.AddScoped<IConexaoDB, ConexaoDB>();
        builder.Services.AddScoped<IProcessaLaudo, ProcessaLaudoServico>();
        builder.Services.AddScoped<IEnviaLaudo, EnviarLaudoServico>();
        builder.Services.AddScoped<IInsereLaudoNaFila, InsereLaudoNaFilaService>();
        builder.Services.AddScoped<SmartUtilService, SmartUtilService>();
        builder.Services.AddScoped<GetIniService, GetIniService>();
        builder.Services.AddScoped<LogService, LogService>();
        var host = builder.Build();

        var logger = host.Services.GetRequiredService<ILogger<UtilSmart>>();
        // Set before Run, so the static logger exists when the hosted service starts.
        UtilSmart.Logger = logger;
        host.Run();
    }

}
