/*
 * Checks what the service tells the client about the device's standing: licence status and its
 * lease file, clock trust, class binding and name, pairing sessions, and when state snapshots are
 * pushed. RunningServiceAsync starts the worker with its client pushes redirected into a list.
 * PipeEvent reads the handlers the worker attached to NamedPipeServer's private event fields, so a
 * test can call them as the pipe's message loop would. Results come from three places: snapshots
 * (pushed or built on request), the credentials and lease files, and what the stub server
 * recorded.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using AlreLix.Service.Ipc;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;
using Xunit;

namespace AlreLix.Tests.Service;

/// <summary>Licence, clock trust, binding, class name, pairing and the client state snapshot (issue 8).</summary>
[Collection(ServiceHost.Collection)]
public class DeviceStandingTests
{
    /// <summary>
    /// The lease lives under CommonApplicationData, outside the host's DataDir, so a file from an
    /// earlier test can remain; tests delete or overwrite it first.
    /// </summary>
    private static readonly string LeasePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "license_lease.json");

    /// <summary>The handler the worker's constructor put on a NamedPipeServer event, as the pipe's message loop calls it.</summary>
    private static T PipeEvent<T>(NamedPipeServer pipe, string name) =>
        (T)typeof(NamedPipeServer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pipe)!;

    /// <summary>A running service whose pushes to the client are collected; with Setup's credentials unless bootstrap is asked for.</summary>
    private static async Task<(ServiceHost Host, string DeviceId, List<ClientStateSnapshotDto> Pushed)> RunningServiceAsync(bool bootstrap = false, params string[] stubArgs)
    {
        // stubArgs go to the stub server, such as a class display name for its catalog.
        var host = await ServiceHost.StartAsync(null, stubArgs);
        var pushed = new List<ClientStateSnapshotDto>();
        // Every snapshot the worker would send to the client lands in pushed instead; returning
        // true reports the send as done, and the lock guards adds from the worker's tasks.
        host.Worker.SendClientStateOverrideForTest = s => { lock (pushed) pushed.Add(s); return Task.FromResult(true); };
        // With bootstrap, no credentials are written before start, so the service must get its
        // own; the device id is then read from what it saved.
        if (!bootstrap) await host.ActivateAsync();
        await host.StartServiceAsync();
        // The (READY) log line is taken as the hub link being up.
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("(READY)")));
        return (host, host.Credentials.LoadCredentials()!.DeviceId, pushed);
    }

    [Fact]
    public async Task TheRefusedLicenceGivesAnExpiredSnapshotWithNormalNotificationsOffAndALeaseFile()
    {
        // Removing any earlier lease means the file read below can only come from this test's
        // refusal.
        File.Delete(LeasePath);
        var (host, deviceId, pushed) = await RunningServiceAsync();
        await using var _ = host;

        // Whatever the push asks for, the stand-in sends its refusal.
        await host.InvokeAsync(deviceId, "ReceiveLicenseStatus", new { status = "Active", canReceiveNormalNotifications = true });
        // Waiting on this log line ensures the Expired status is applied before the snapshot is
        // requested.
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("Received authenticated license status update: Expired")));

        // Called as the pipe's message loop calls it when the client asks for its state.
        var snapshot = await PipeEvent<Func<Task<ClientStateSnapshotDto?>>>(host.PipeServer, "OnGetClientStateRequested")();
        Assert.Equal(("Expired", false), (snapshot!.LicenseStatus, snapshot.CanReceiveNormalNotifications));
        // The last pushed snapshot must agree with the one just requested.
        Assert.Equal("Expired", pushed.Last().LicenseStatus);
        using var lease = JsonDocument.Parse(File.ReadAllText(LeasePath));
        // The lease file uses the PascalCase property name Status.
        Assert.Equal("Expired", lease.RootElement.GetProperty("Status").GetString());
    }

    [Fact]
    public async Task ALeaseIssuedAtAServerTimeLaterThanTheLocalClockBecomesTimeUntrusted()
    {
        await using var host = await ServiceHost.StartAsync();
        await host.ActivateAsync();
        // With the stub stopped before the service starts, no fresh status can replace the lease,
        // so only the file decides the result.
        await host.StopStubAsync();
        // A valid lease whose server time is an hour ahead of this machine's clock: the clock was set back.
        Directory.CreateDirectory(Path.GetDirectoryName(LeasePath)!);
        // Both expiry dates are 30 days ahead, so only the server time an hour ahead can make the
        // lease untrusted.
        File.WriteAllText(LeasePath, JsonSerializer.Serialize(new DeviceLicenseStatusDto
        {
            Status = "Active", LicensedUntilUtc = DateTimeOffset.UtcNow.AddDays(30), OfflineGraceUntilUtc = DateTimeOffset.UtcNow.AddDays(30),
            ServerNowUtc = DateTimeOffset.UtcNow.AddHours(1), CanReceiveNormalNotifications = true
        }));

        await host.StartServiceAsync();
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("Loaded cached license lease from disk")));

        // Built directly from the worker's current state rather than through the pipe.
        var snapshot = host.Worker.BuildClientStateSnapshot();
        Assert.Equal(("TimeUntrusted", false), (snapshot.LicenseStatus, snapshot.CanReceiveNormalNotifications));
    }

    [Fact]
    public async Task DeviceBindingUpdatedStoresTheClassAndItsCatalogName()
    {
        // bootstrap: true leaves the service to get its own credentials; the class display name is
        // given to the stub server by argument.
        var (host, deviceId, _) = await RunningServiceAsync(bootstrap: true, "--Stub:ClassDisplayName=初二(3)班");
        await using var _ = host;
        // Before any binding push the device reports Unbound.
        Assert.Equal(DeviceBindingState.Unbound, host.Worker.BuildClientStateSnapshot().BindingState);

        // The arguments are the class id and the bound teacher count, 2, which the snapshot must
        // report below.
        await host.InvokeAsync(deviceId, "DeviceBindingUpdated", "stub-class", 2);
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("[Binding] Forwarded Bounded Status")));

        var creds = host.Credentials.LoadCredentials()!;
        // The class id comes from the push, while the display name comes from the stub's catalog;
        // both are saved in the credentials.
        Assert.Equal(("stub-class", "初二(3)班"), (creds.ClassId, creds.ClassDisplayName));
        var snapshot = await PipeEvent<Func<Task<ClientStateSnapshotDto?>>>(host.PipeServer, "OnGetClientStateRequested")();
        Assert.Equal((DeviceBindingState.Bound, "初二(3)班", 2), (snapshot!.BindingState, snapshot.ClassDisplayName, snapshot.BoundTeacherCount));
    }

    [Fact]
    public async Task ARenameRequestReachesTheServerAndUpdatesTheCredentials()
    {
        var (host, deviceId, pushed) = await RunningServiceAsync();
        await using var _ = host;
        // Binding is pushed first and confirmed through the last pushed snapshot before the rename
        // is tried.
        await host.InvokeAsync(deviceId, "DeviceBindingStateChanged", true);
        await ServiceHost.WaitUntilAsync(() => pushed.Last().BindingState == DeviceBindingState.Bound);
        // The rename handler is called as the pipe would call it for the client's request.
        var rename = PipeEvent<Func<UpdateClassNameRequestDto, Task<(bool Success, string ErrorMessage)>>>(host.PipeServer, "OnUpdateClassNameRequested");

        // A successful rename updates the credentials at once; the pushed snapshot catches up
        // later, hence the wait.
        Assert.True((await rename(new UpdateClassNameRequestDto { ClassName = "高一(7)班" })).Success);
        Assert.Equal("高一(7)班", host.Credentials.LoadCredentials()!.ClassDisplayName);
        await ServiceHost.WaitUntilAsync(() => pushed.Last().ClassDisplayName == "高一(7)班");
        // Exactly one PUT reached the server, and its body holds the new name.
        var put = Assert.Single(await host.RecordAsync("PUT /api/device/class-name"));
        Assert.Contains("高一(7)班", put.GetProperty("json").ToString());

        // A whitespace-only name is refused with an error message and leaves the saved name
        // unchanged.
        var refused = await rename(new UpdateClassNameRequestDto { ClassName = " " });
        Assert.Equal((false, "班级名称不能为空"), (refused.Success, refused.ErrorMessage));
        Assert.Equal("高一(7)班", host.Credentials.LoadCredentials()!.ClassDisplayName);
    }

    [Fact]
    public async Task APairingSessionIsReusedWithinItsLifeAndRenewedOnForce()
    {
        var (host, deviceId, _) = await RunningServiceAsync();
        await using var _ = host;
        var requestSession = PipeEvent<Func<PairingPurpose, bool, Task<PairingSessionDto?>>>(host.PipeServer, "OnRequestPairingSessionEx");
        // Reads the pairing code the stub server currently holds for this device.
        async Task<string?> StubCodeAsync() =>
            (await host.Stub.GetFromJsonAsync<List<JsonElement>>("/stub/devices"))!.Single(d => d.GetProperty("deviceId").GetString() == deviceId).GetProperty("pairingCode").GetString();

        // The hub's pairing mode for the bound class takes a teacher pairing code for the client.
        await host.InvokeAsync(deviceId, "ReceivePairingMode", "stub-class", 5);
        // After this log line, pairing mode has made one request to the server.
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("Forwarded pairing mode to client process.")));
        Assert.Single(await host.RecordAsync("POST /api/device/request-pairing"));
        // Without force, the session reuses the code the pairing mode obtained: it matches the
        // stub's code and the request count stays at one.
        var first = await requestSession(PairingPurpose.AddTeacher, false);
        Assert.Equal((await StubCodeAsync(), PairingSessionState.Active), (first!.Code, first.State));
        Assert.Single(await host.RecordAsync("POST /api/device/request-pairing"));

        // force: true makes a fresh request, giving a code unlike the first that matches the
        // stub's current one.
        var renewed = await requestSession(PairingPurpose.AddTeacher, true);
        Assert.NotEqual(first.Code, renewed!.Code);
        Assert.Equal(await StubCodeAsync(), renewed.Code);
    }

    [Fact]
    public async Task ASnapshotIsPushedOnlyWhenSomethingChanged()
    {
        var (host, deviceId, pushed) = await RunningServiceAsync();
        await using var _ = host;
        await Task.Delay(2500); // two watchdog loops (1 s heartbeat) with nothing changing
        // The baseline after idle loops; an explicit check with nothing changed must not add a
        // push.
        var count = pushed.Count;
        await host.Worker.PushClientStateSnapshotIfChangedForTest();
        Assert.Equal(count, pushed.Count);

        await host.InvokeAsync(deviceId, "DeviceBindingStateChanged", true);
        // The binding change must add exactly one push.
        await ServiceHost.WaitUntilAsync(() => pushed.Count == count + 1);
        Assert.Equal(DeviceBindingState.Bound, pushed.Last().BindingState);
        // count - 1 needs at least one snapshot pushed at start-up; the new one's StateRevision
        // must be higher than it.
        Assert.True(pushed.Last().StateRevision > pushed[count - 1].StateRevision);
    }
}
