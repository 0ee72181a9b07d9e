/*
 * Sets up a daily-rolling Serilog file log under the common application data folder, then builds
 * and runs a generic host that can run as a Windows service. The host registers three shared
 * singletons and two background workers. An exception that escapes host build or run is logged as
 * fatal, and the log is flushed on every exit path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using AlreLix.Service.Services;
using AlreLix.Service.Ipc;
using AlreLix.Service.Workers;

namespace AlreLix.Service;

class Program
{
    static async Task Main(string[] args)
    {
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "logs", "service-.log");
        // The logger is configured before the host is built, so errors during build are also
        // written to the file. Files roll daily and only the last 14 are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(logPath,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();

        try
        {
            Log.Information("Starting AlreLix.Service daemon...");

            var builder = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "AlreLixService";
                })
                .UseSerilog()
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddSingleton<DeviceCredentialsManager>();
                    services.AddSingleton<NamedPipeServer>();
                    services.AddSingleton<ManagedClientLeaseStore>();
                    services.AddHostedService<SignalRWorker>();
                    services.AddHostedService<ClientWatchdogWorker>();
                });

            var host = builder.Build();
            await host.RunAsync();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "AlreLix.Service terminated unexpectedly.");
        }
        finally
        {
            // Runs on both normal and failed exits, so buffered events, including a fatal one, are
            // written before the process ends.
            Log.CloseAndFlush();
        }
    }
}
