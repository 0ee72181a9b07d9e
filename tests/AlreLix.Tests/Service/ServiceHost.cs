using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using AlreLix.Service.Ipc;
using AlreLix.Service.Services;
using AlreLix.Service.Workers;
using AlreLix.Shared.Models;
using AlreLix.StubServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AlreLix.Tests.Service;

/// <summary>
/// Service tests share CommonApplicationData/AlreLix (command ledger, licence lease, the credentials
/// file watcher), so they run one at a time: put every service test class in [Collection(ServiceHost.Collection)].
/// </summary>
[CollectionDefinition(ServiceHost.Collection, DisableParallelization = true)]
public sealed class ServiceHostCollection { }

/// <summary>
/// The stand-in cloud server on 127.0.0.1 (free port) plus the service's classes built as Program.cs's DI
/// builds them (DeviceCredentialsManager, NamedPipeServer, SignalRWorker), with AlreLix:ServerUrl at the
/// stand-in and the data files whose constructors take a path under <see cref="DataDir"/>. Usage:
/// <code>await using var host = await ServiceHost.StartAsync();  // stand-in up, service built, not started
/// var creds = await host.ActivateAsync();                       // optional: credentials on disk as Setup writes them
/// await host.StartServiceAsync();
/// await ServiceHost.WaitUntilAsync(async () => (await host.RecordAsync("SendHeartbeatWithReport")).Count > 0);</code>
/// </summary>
public sealed class ServiceHost : IAsyncDisposable
{
    public const string Collection = "AlreLix service";
    public const string ActivationCode = "TEST-2026";

    private readonly ConcurrentQueue<string> _log = new();
    private readonly ServiceProvider _services;
    private readonly CancellationTokenSource _stopping = new();
    private WebApplication? _stub;
    private bool _serviceStarted;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("alrelix-service-").FullName;
    public int Port { get; }
    public string StubUrl => $"http://127.0.0.1:{Port}";
    /// <summary>Talks to the stand-in: its device API and the operator endpoints under /stub.</summary>
    public HttpClient Stub { get; }
    public IServiceProvider Services => _services;
    public DeviceCredentialsManager Credentials => _services.GetRequiredService<DeviceCredentialsManager>();
    public NamedPipeServer PipeServer => _services.GetRequiredService<NamedPipeServer>();
    public SignalRWorker Worker => _services.GetServices<IHostedService>().OfType<SignalRWorker>().Single();
    public IHostApplicationLifetime Lifetime => _services.GetRequiredService<IHostApplicationLifetime>();
    /// <summary>Every line the service logged so far, as "[Level] Category: message".</summary>
    public IReadOnlyList<string> Log => _log.ToList();

    private ServiceHost(WebApplication stub, IDictionary<string, string?>? settings)
    {
        _stub = stub;
        Port = new Uri(stub.Urls.First()).Port;
        Stub = new HttpClient { BaseAddress = new Uri(StubUrl) };

        var config = new Dictionary<string, string?>
        {
            ["AlreLix:ServerUrl"] = StubUrl,
            ["AlreLix:HeartbeatIntervalSeconds"] = "1",
            ["AlreLix:PipeName"] = "AlreLix_Test_" + Guid.NewGuid().ToString("N"),
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) config[key] = value;

        // Program.cs's registrations; the stores are registered only to put their files under DataDir.
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Debug).AddProvider(new LogSink(_log)));
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(config).Build());
        services.AddSingleton<IHostApplicationLifetime, ApplicationLifetime>();
        services.AddSingleton(sp => new DeviceCredentialsManager(
            sp.GetRequiredService<ILogger<DeviceCredentialsManager>>(), Path.Combine(DataDir, "device_credentials.json")));
        services.AddSingleton(new NotificationAckOutbox(Path.Combine(DataDir, "notification_ack_outbox.json")));
        services.AddSingleton(new PendingClientCancellationStore(Path.Combine(DataDir, "pending_client_cancels.json")));
        services.AddSingleton(new LocalNotificationSpool(Path.Combine(DataDir, "notification_spool.json")));
        services.AddSingleton<NamedPipeServer>();
        services.AddHostedService<SignalRWorker>();
        _services = services.BuildServiceProvider();
    }

    /// <summary>Starts the stand-in (activation code <see cref="ActivationCode"/>, plus stubArgs) and builds the service.</summary>
    public static async Task<ServiceHost> StartAsync(IDictionary<string, string?>? settings = null, params string[] stubArgs)
    {
        var stub = await StartStubAsync(0, stubArgs);
        return new ServiceHost(stub, settings);
    }

    private static async Task<WebApplication> StartStubAsync(int port, string[] stubArgs)
    {
        var app = StubServerApp.Build(new[] { "--urls", $"http://127.0.0.1:{port}", $"--Stub:ActivationCodes={ActivationCode}" }.Concat(stubArgs).ToArray());
        await app.StartAsync();
        return app;
    }

    /// <summary>Stops the stand-in (the device hub link drops, later calls are refused).</summary>
    public async Task StopStubAsync()
    {
        if (_stub == null) return;
        await _stub.StopAsync();
        await _stub.DisposeAsync();
        _stub = null;
    }

    /// <summary>Starts a new stand-in on the same port; it knows no devices unless stubArgs say so (--Stub:Devices=id:token).</summary>
    public async Task RestartStubAsync(params string[] stubArgs)
    {
        await StopStubAsync();
        _stub = await StartStubAsync(Port, stubArgs);
    }

    /// <summary>Activates at the stand-in and writes the credentials with DeviceCredentialProtector, as Setup does.</summary>
    public async Task<DeviceCredentials> ActivateAsync()
    {
        using var response = await Stub.PostAsJsonAsync("/api/device/activate", new { activationCode = ActivationCode });
        var body = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var creds = new DeviceCredentials
        {
            DeviceId = body.GetProperty("deviceId").GetString()!,
            DeviceToken = body.GetProperty("deviceToken").GetString()!,
            TenantId = body.GetProperty("tenantId").GetString()!,
            ClassId = body.GetProperty("classId").GetString(),
            ClassDisplayName = body.GetProperty("classDisplayName").GetString(),
            ActivatedAt = DateTimeOffset.UtcNow
        };
        DeviceCredentialProtector.SaveCredentials(Credentials.CredentialsPath, creds);
        return creds;
    }

    /// <summary>Runs SignalRWorker as the host does (StartAsync runs ExecuteAsync in the background).</summary>
    public Task StartServiceAsync()
    {
        _serviceStarted = true;
        return Worker.StartAsync(_stopping.Token);
    }

    /// <summary>GET /stub/record, optionally only entries with this name ("SendHeartbeatWithReport", "POST /api/device/bootstrap", ...).</summary>
    public async Task<List<JsonElement>> RecordAsync(string? name = null)
    {
        var all = await Stub.GetFromJsonAsync<List<JsonElement>>("/stub/record") ?? new();
        return all.Where(e => name == null || e.GetProperty("name").GetString() == name).ToList();
    }

    /// <summary>POST /stub/devices/{deviceId}/invoke/{method}: the stand-in calls that hub method on the device.</summary>
    public async Task InvokeAsync(string deviceId, string method, params object?[] args)
    {
        using var response = await Stub.PostAsJsonAsync($"/stub/devices/{deviceId}/invoke/{method}", args);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Polls every 100 ms until the condition holds; fails the test after the timeout.</summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int timeoutSeconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(100);
        }
    }

    public static Task WaitUntilAsync(Func<bool> condition, int timeoutSeconds = 20) =>
        WaitUntilAsync(() => Task.FromResult(condition()), timeoutSeconds);

    public async ValueTask DisposeAsync()
    {
        if (_serviceStarted)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await Worker.StopAsync(timeout.Token);
        }
        _stopping.Cancel();
        await _services.DisposeAsync();
        await StopStubAsync();
        Stub.Dispose();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }

    private sealed class LogSink(ConcurrentQueue<string> lines) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new Logger(lines, categoryName);
        public void Dispose() { }

        private sealed class Logger(ConcurrentQueue<string> lines, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
                lines.Enqueue($"[{logLevel}] {category}: {formatter(state, exception)}");
        }
    }
}
