/*
 * Hosts Worker as a background task that can run as a Windows service, running until the host
 * stops.
 */
using Resultado.Service;
IHost host = Host.CreateDefaultBuilder(args)
                   .UseWindowsService()
              .ConfigureServices(services =>
              {
                  services.AddHostedService<Worker>();

              })
              .Build();

await host.RunAsync();
