/*
 * End-to-end tests that start the service against a stub server through ServiceHost and judge it
 * by three things: the hub calls and HTTP requests the stub hands back from RecordAsync, the
 * service log lines in host.Log, and files written to disk. Each test builds and disposes its own
 * host. Most tests call ActivateAsync before StartServiceAsync, so credentials are on disk before
 * the service first looks for them. WaitUntilAsync polls a condition instead of sleeping a fixed
 * time, so the timing asserts measure the service rather than the test.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlreLix.Service.Services;
using Xunit;

namespace AlreLix.Tests.Service;

/// <summary>
/// xUnit runs classes that share a named collection one after another. This matters here because
/// the lease file sits in the machine-wide application data folder, not in a per-test folder.
/// </summary>
[Collection(ServiceHost.Collection)]
public class ServiceStartTests
{
    /// <summary>
    /// Hub method name whose recorded calls count as heartbeats, each carrying deviceId and time
    /// properties.
    /// </summary>
    private const string Heartbeat = "SendHeartbeatWithReport";

    private static async Task<List<JsonElement>> HeartbeatsAsync(ServiceHost host) => await host.RecordAsync(Heartbeat);

    [Fact]
    public async Task WithCredentialsOnDiskItConnectsSendsHeartbeatsEachIntervalAndKeepsTheRefusedLicence()
    {
        await using var host = await ServiceHost.StartAsync();
        var creds = await host.ActivateAsync();
        // This is the real machine-wide lease path, not a temp folder, so the test sees exactly
        // the file the service writes.
        var leasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "license_lease.json");
        // The start mark is pushed back one second so a lease written right after start still
        // compares as later, even when timestamps are coarse.
        var started = DateTime.UtcNow.AddSeconds(-1);

        await host.StartServiceAsync();
        // Three heartbeats give two gaps, and the assert checks the gap between the second and
        // third. The 0.9 to 5 second range accepts an interval of about one second plus scheduling
        // delay.
        await ServiceHost.WaitUntilAsync(async () => (await HeartbeatsAsync(host)).Count >= 3);

        // The stand-in records a hub call only for the X-Device-Id/X-Device-Token it issued.
        var beats = await HeartbeatsAsync(host);
        Assert.All(beats, b => Assert.Equal(creds.DeviceId, b.GetProperty("deviceId").GetString()));
        var times = beats.Select(b => b.GetProperty("time").GetDateTimeOffset()).ToList();
        Assert.InRange((times[2] - times[1]).TotalSeconds, 0.9, 5);
        // No bootstrap request shows the service used the credentials already on disk instead of
        // asking for new ones.
        Assert.Empty(await host.RecordAsync("POST /api/device/bootstrap"));
        // The write time after start shows the service rewrote the lease. Its Expired status and
        // disabled normal notifications show the refused licence was stored as refused.
        Assert.True(File.GetLastWriteTimeUtc(leasePath) > started);
        using var lease = JsonDocument.Parse(File.ReadAllText(leasePath));
        Assert.Equal("Expired", lease.RootElement.GetProperty("Status").GetString());
        Assert.False(lease.RootElement.GetProperty("CanReceiveNormalNotifications").GetBoolean());
    }

    [Fact]
    public async Task WithoutCredentialsItBootstrapsSavesThemAndConnects()
    {
        await using var host = await ServiceHost.StartAsync();

        await host.StartServiceAsync();
        await ServiceHost.WaitUntilAsync(async () => (await HeartbeatsAsync(host)).Count >= 1);

        // Reads back the credentials file the service wrote after bootstrapping. The result must
        // match the one device the stub issued, and `?? new()` makes an empty body fail
        // Assert.Single instead of throwing.
        var saved = DeviceCredentialProtector.LoadCredentials(host.Credentials.CredentialsPath);
        var issued = Assert.Single(await host.Stub.GetFromJsonAsync<List<JsonElement>>("/stub/devices") ?? new());
        Assert.Equal(issued.GetProperty("deviceId").GetString(), saved!.DeviceId);
        Assert.Equal(issued.GetProperty("deviceToken").GetString(), saved.DeviceToken);
        // Exactly one bootstrap request: the service asked once and then connected with what it
        // saved.
        Assert.Single(await host.RecordAsync("POST /api/device/bootstrap"));
        Assert.Equal(saved.DeviceId, (await HeartbeatsAsync(host))[0].GetProperty("deviceId").GetString());
    }

    [Fact]
    public async Task WhenTheServerStopsAndComesBackTheSupervisorReconnectsAndHeartbeatsResume()
    {
        await using var host = await ServiceHost.StartAsync();
        var creds = await host.ActivateAsync();
        await host.StartServiceAsync();
        await ServiceHost.WaitUntilAsync(async () => (await HeartbeatsAsync(host)).Count >= 1);

        await host.StopStubAsync();
        // Waiting for the first logged failure makes sure the test covers a real failed attempt
        // before the stub returns.
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("Connection attempt #1 failed")));
        // The restarted stub is told the existing device id and token through a config argument,
        // so it accepts the device that was already activated.
        await host.RestartStubAsync($"--Stub:Devices={creds.DeviceId}:{creds.DeviceToken}");

        await ServiceHost.WaitUntilAsync(async () => (await HeartbeatsAsync(host)).Count >= 2);
        // One READY line per successful connection: the first connection and the reconnect.
        Assert.Equal(2, host.Log.Count(l => l.Contains("(READY)")));
    }

    [Fact]
    public async Task AConnectionWhoseHeartbeatIsRefusedIsClosedBeforeTheRetryConnects()
    {
        // This stub setting makes it refuse heartbeats, and the test expects that refusal to fail
        // the first connection attempt.
        await using var host = await ServiceHost.StartAsync(null, "--Stub:RefuseHeartbeats=1");
        await host.ActivateAsync();

        await host.StartServiceAsync();
        await ServiceHost.WaitUntilAsync(async () => (await HeartbeatsAsync(host)).Count >= 1);

        Assert.Contains(host.Log, l => l.Contains("Connection attempt #1 failed"));
        // The stand-in counts the device's open hub connections: only the retry's stays open.
        await ServiceHost.WaitUntilAsync(async () =>
            (await host.Stub.GetFromJsonAsync<List<JsonElement>>("/stub/devices"))!.Single().GetProperty("connections").GetInt32() == 1, 5);
    }

    [Fact]
    public async Task AWrongTokenIsRefusedAndRetriedWithoutStoppingUntilTheFileHoldsTheRightOne()
    {
        await using var host = await ServiceHost.StartAsync();
        var creds = await host.ActivateAsync();
        var token = creds.DeviceToken;
        // A wrong token is saved before the service starts, so every attempt made from this file
        // is refused with 401.
        creds.DeviceToken = "wrong-token";
        DeviceCredentialProtector.SaveCredentials(host.Credentials.CredentialsPath, creds);

        await host.StartServiceAsync();
        // Two logged 401 failures show the service retries after a refusal instead of giving up
        // after one.
        await ServiceHost.WaitUntilAsync(() => host.Log.Count(l => l.Contains("failed: Response status code does not indicate success: 401")) >= 2);

        // The worker's ExecuteTask is still running, so a refused token does not end the
        // background service.
        Assert.False(host.Worker.ExecuteTask!.IsCompleted);
        // A refused connection records no heartbeat.
        Assert.Empty(await HeartbeatsAsync(host));

        // Each retry re-reads the file, so a mended token is taken on the next attempt.
        creds.DeviceToken = token;
        DeviceCredentialProtector.SaveCredentials(host.Credentials.CredentialsPath, creds);
        await ServiceHost.WaitUntilAsync(async () => (await HeartbeatsAsync(host)).Count >= 1);
    }

    [Fact]
    public async Task ReconnectAttemptsWaitOneTwoFiveThenTenSeconds()
    {
        await using var host = await ServiceHost.StartAsync();
        await host.ActivateAsync();
        await host.StopStubAsync();

        await host.StartServiceAsync();
        // Captures the delay in seconds announced after each failed attempt.
        var retry = new Regex(@"Connection attempt #\d+ failed: .* Retrying in (\d+)s");
        // The stub was stopped before the service started, so every attempt fails and each one
        // logs a delay.
        await ServiceHost.WaitUntilAsync(() => host.Log.Count(l => retry.IsMatch(l)) >= 4);

        var delays = host.Log.Select(l => retry.Match(l)).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value));
        // Only the first four delays are compared, in log order: 1, 2, 5, then 10 seconds.
        Assert.Equal(new[] { 1, 2, 5, 10 }, delays.Take(4));
    }
}
