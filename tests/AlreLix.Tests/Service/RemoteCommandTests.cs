/*
 * Sends remote commands to the running service through the stub server's hub and reads the results
 * it reports with ReportCommandResult. SendAsync builds each DeviceCommandDto with a fresh id and
 * a five-minute expiry unless told otherwise, and ResultAsync polls the recorded calls for the
 * first result with that id. The tests cover each command type's result code and the refusals of a
 * Shutdown command, an expired command and one for another device. They also cover the cached
 * reply to a repeated id and the health snapshot file written after the link comes up.
 */
using System.Text.Json;
using AlreLix.Shared.Models;
using Xunit;

namespace AlreLix.Tests.Service;

[Collection(ServiceHost.Collection)]
public class RemoteCommandTests
{
    private static async Task<(ServiceHost Host, string DeviceId)> RunningServiceAsync()
    {
        var host = await ServiceHost.StartAsync();
        var creds = await host.ActivateAsync();
        await host.StartServiceAsync();
        // The first heartbeat with report is taken as the hub link being up.
        await ServiceHost.WaitUntilAsync(async () => (await host.RecordAsync("SendHeartbeatWithReport")).Count > 0);
        return (host, creds.DeviceId);
    }

    /// <summary>Sends ReceiveRemoteCommand through the stand-in (the command ledger is shared, so ids are unique) and returns the id.</summary>
    private static async Task<string> SendAsync(ServiceHost host, string deviceId, string type, DateTimeOffset? expiresAt = null, string? id = null)
    {
        // The default id is the type, a dash and 32 hex digits of a new GUID.
        id ??= type + "-" + Guid.NewGuid().ToString("N");
        await host.InvokeAsync(deviceId, "ReceiveRemoteCommand", new DeviceCommandDto
        {
            CommandId = id, DeviceId = deviceId, CommandType = type, ExpiresAt = expiresAt ?? DateTimeOffset.UtcNow.AddMinutes(5)
        });
        return id;
    }

    private static async Task<List<JsonElement>> ResultsAsync(ServiceHost host, string commandId) =>
        (await host.RecordAsync("ReportCommandResult")).Select(r => r.GetProperty("json")[0])
            .Where(r => r.GetProperty("commandId").GetString() == commandId).ToList();

    private static async Task<JsonElement> ResultAsync(ServiceHost host, string commandId)
    {
        await ServiceHost.WaitUntilAsync(async () => (await ResultsAsync(host, commandId)).Count > 0);
        return (await ResultsAsync(host, commandId))[0];
    }

    private static void AssertResult(JsonElement result, string status, int code)
    {
        Assert.Equal(status, result.GetProperty("status").GetString());
        Assert.Equal(code, result.GetProperty("resultCode").GetInt32());
    }

    [Fact]
    public async Task EachCommandTypeRunsAndReportsItsResultToTheServer()
    {
        var (host, deviceId) = await RunningServiceAsync();
        await using var _ = host;

        // No WPF client runs here, so the self-check's overall status is Fail.
        AssertResult(await ResultAsync(host, await SendAsync(host, deviceId, DeviceCommandTypes.SelfCheck)), "Failed", 1);
        // The self-check sends one health report and posts one self-check result.
        Assert.Single(await host.RecordAsync("SendHealthReport"));
        await ServiceHost.WaitUntilAsync(async () => (await host.RecordAsync("POST /api/device/self-check")).Count == 1);

        // The client exe is neither next to the service nor under C:\Program Files here.
        AssertResult(await ResultAsync(host, await SendAsync(host, deviceId, DeviceCommandTypes.RestartClient)), "Failed", -11);

        AssertResult(await ResultAsync(host, await SendAsync(host, deviceId, DeviceCommandTypes.RefreshConfig)), "Succeeded", 0);
        // RefreshConfig succeeds and sends one plain heartbeat.
        Assert.Single(await host.RecordAsync("SendHeartbeat"));

        AssertResult(await ResultAsync(host, await SendAsync(host, deviceId, DeviceCommandTypes.Reconnect)), "Succeeded", 0);
        // Reconnect is shown by a second (READY) line after the first link.
        await ServiceHost.WaitUntilAsync(() => host.Log.Count(l => l.Contains("(READY)")) >= 2);
    }

    [Fact]
    public async Task ChecksRefuseWithTheirCodesAndARepeatedIdGetsTheCachedResultWithoutRunningAgain()
    {
        var (host, deviceId) = await RunningServiceAsync();
        await using var _ = host;

        // A Shutdown command is refused with Failed and -3, and one that expired a minute ago with
        // Expired and -2.
        AssertResult(await ResultAsync(host, await SendAsync(host, deviceId, "Shutdown")), "Failed", -3);
        AssertResult(await ResultAsync(host, await SendAsync(host, deviceId, DeviceCommandTypes.SelfCheck, DateTimeOffset.UtcNow.AddMinutes(-1))), "Expired", -2);
        var foreignId = "foreign-" + Guid.NewGuid().ToString("N");
        await host.InvokeAsync(deviceId, "ReceiveRemoteCommand", new DeviceCommandDto
        {
            CommandId = foreignId, DeviceId = "another-device", CommandType = DeviceCommandTypes.SelfCheck, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
        });
        // A command naming another device is refused with Failed and -1.
        AssertResult(await ResultAsync(host, foreignId), "Failed", -1);
        // None of the refusals ran a self-check, so no health report was sent.
        Assert.Empty(await host.RecordAsync("SendHealthReport"));

        var id = await SendAsync(host, deviceId, DeviceCommandTypes.SelfCheck);
        var first = await ResultAsync(host, id);
        // The same id is sent again for the repeat check.
        await SendAsync(host, deviceId, DeviceCommandTypes.SelfCheck, id: id);
        await ServiceHost.WaitUntilAsync(async () => (await ResultsAsync(host, id)).Count == 2);

        var results = await ResultsAsync(host, id);
        // The repeat's result is identical to the first and there is still one health report, so
        // the self-check did not run again.
        Assert.Equal(first.GetRawText(), results[1].GetRawText());
        Assert.Single(await host.RecordAsync("SendHealthReport"));
    }

    [Fact]
    public async Task TwoSecondsAfterTheLinkIsUpTheHealthSnapshotIsWrittenAsSetupReadsIt()
    {
        // The snapshot lives under CommonApplicationData, not the host's DataDir.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "health_status.json");
        var (host, _) = await RunningServiceAsync();
        await using var __ = host;
        // The time the link was seen up is the lower bound for the snapshot's check time.
        var ready = DateTimeOffset.UtcNow;

        // Waits up to 10 s instead of the default 20.
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("[HealthStatus] Saved local health status snapshot")), 10);

        // Setup's SelfCheckService stops before reading the file unless sc.exe (Windows only) reports the service running,
        // so this reads it as that class does: default System.Text.Json options, taken when CheckedAtUtc is under 30 s old.
        var snapshot = JsonSerializer.Deserialize<DeviceHealthReportDto>(File.ReadAllText(path))!;
        // The lower bound is ready plus 1 s, below the two seconds in the test name.
        Assert.InRange(snapshot.CheckedAtUtc, ready.AddSeconds(1), DateTimeOffset.UtcNow);
        Assert.True(DateTimeOffset.UtcNow - snapshot.CheckedAtUtc < TimeSpan.FromSeconds(30));
        Assert.True(snapshot.SignalROk && snapshot.HttpsOk && snapshot.CredentialsOk);
        // No client and no pipe here: Setup would read it and report the check as not passed.
        Assert.Equal("Degraded", snapshot.OverallStatus);
        // Pipe, client and TTS checks are all false, matching the Degraded status.
        Assert.False(snapshot.PipeOk || snapshot.ClientConnected || snapshot.TtsOk);
    }
}
