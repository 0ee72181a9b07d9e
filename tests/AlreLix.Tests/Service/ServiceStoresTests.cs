/*
 * Unit tests for the service's file-backed stores and its clock check. Each store test works in
 * its own TempDir. The usual pattern writes through one instance and then reads through a new
 * instance on the same path, which proves the state reached the file and did not just live in
 * memory.
 */
using AlreLix.Service.Services;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlreLix.Tests.Service;

/// <summary>
/// Creates a uniquely named temp subfolder when constructed and deletes it with everything inside
/// when disposed.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("alrelix-service-").FullName;
    /// <summary>
    /// System.IO.Path is written out in full because this class's own Path property hides the class
    /// name.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public class DeviceCredentialProtectorTests
{
    [Fact]
    public void RoundTripsThroughAnEncryptedFileAndMissingFileGivesNull()
    {
        using var dir = new TempDir();
        var path = dir.File("device_credentials.json");
        // A missing file gives null rather than an exception.
        Assert.Null(DeviceCredentialProtector.LoadCredentials(path));

        DeviceCredentialProtector.SaveCredentials(path, new DeviceCredentials { DeviceId = "dev-1", DeviceToken = "secret-token", ClassId = "c1" });

        // The plaintext token must not appear anywhere in the saved file.
        Assert.DoesNotContain("secret-token", System.IO.File.ReadAllText(path));
        var loaded = DeviceCredentialProtector.LoadCredentials(path);
        Assert.Equal(("dev-1", "secret-token", "c1"), (loaded!.DeviceId, loaded.DeviceToken, loaded.ClassId));
    }
}

public class NotificationAckOutboxTests
{
    [Fact]
    public async Task KeepsAcksAcrossInstancesUntilSendSucceeds()
    {
        using var dir = new TempDir();
        var path = dir.File("notification_ack_outbox.json");
        var outbox = new NotificationAckOutbox(path);
        Assert.True(await outbox.EnqueueAsync(new AckReceiptDto { MessageId = "a", Status = AckStatus.Delivered }));
        Assert.True(await outbox.EnqueueAsync(new AckReceiptDto { MessageId = "b", Status = AckStatus.Acknowledged }));

        // A new instance on the same path sees both acks, in the order they were enqueued.
        var reloaded = new NotificationAckOutbox(path);
        Assert.Equal(new[] { "a", "b" }, reloaded.GetPendingMessageIds());

        // The send delegate reports success only for "a", so only "a" leaves the file and "b"
        // stays pending.
        await reloaded.FlushAsync((ack, _) => Task.FromResult(ack.MessageId == "a"), CancellationToken.None);

        Assert.Equal(new[] { "b" }, new NotificationAckOutbox(path).GetPendingMessageIds());
    }
}

public class PendingClientCancellationStoreTests
{
    [Fact]
    public async Task AddAndRemoveSurviveANewInstance()
    {
        using var dir = new TempDir();
        var path = dir.File("pending_client_cancels.json");
        var store = new PendingClientCancellationStore(path);
        Assert.True(await store.AddAsync("n1"));
        Assert.True(await store.AddAsync("n2"));
        // A different instance removes "N1" when "n1" was added, so ids are matched ignoring case
        // and the removal is written to the file.
        Assert.True(await new PendingClientCancellationStore(path).RemoveAsync("N1"));

        Assert.Equal(new[] { "n2" }, new PendingClientCancellationStore(path).SnapshotIds());
    }
}

public class ClockTrustEvaluatorTests
{
    /// <summary>
    /// Each call makes a fresh evaluator with no recorded server time and a logger that discards
    /// output.
    /// </summary>
    private static ClockTrustEvaluator New() => new(NullLogger<ClockTrustEvaluator>.Instance);

    [Fact]
    public void FlagsAClockSetBackBeforeTheRecordedServerTime()
    {
        var evaluator = New();
        // A recorded server time three days ahead of the local clock marks the clock untrusted,
        // even for a status that carries no server time.
        evaluator.RecordServerTime(DateTimeOffset.UtcNow.AddDays(3));
        Assert.True(evaluator.Evaluate(new DeviceLicenseStatusDto()).IsUntrusted);

        // A fresh evaluator also distrusts a status whose server time is two hours ahead, and it
        // gives a reason.
        var leaseIssuedLater = New().Evaluate(new DeviceLicenseStatusDto { ServerNowUtc = DateTimeOffset.UtcNow.AddHours(2) });
        Assert.True(leaseIssuedLater.IsUntrusted);
        Assert.NotNull(leaseIssuedLater.Reason);
    }

    [Fact]
    public void TrustsAClockInStepWithTheServer()
    {
        var evaluator = New();
        evaluator.RecordServerTime(DateTimeOffset.UtcNow.AddSeconds(-30));
        // Server times 30 seconds and 10 minutes in the past are consistent with a local clock
        // that runs later, so the result is trusted with no reason.
        Assert.Equal((false, null), evaluator.Evaluate(new DeviceLicenseStatusDto { ServerNowUtc = DateTimeOffset.UtcNow.AddMinutes(-10) }));
    }
}

public class ManagedClientLeaseStoreTests
{
    [Fact]
    public void SavesLoadsAndDeletesTheLease()
    {
        using var dir = new TempDir();
        var store = new ManagedClientLeaseStore(dir.File("managed_client_lease.json"));
        Assert.Null(store.TryLoad());
        var lease = new ManagedClientLease { ProcessId = 42, SessionId = 1, LaunchToken = "tok", ProcessStartTimeUtcTicks = 638000000000000000, ClientExePath = "C:\\AlreLix\\AlreLix.Client.exe", CreatedAtUtc = DateTimeOffset.UtcNow };

        store.Save(lease);
        // The lease loaded by a second store must equal the saved one, which holds only if the
        // lease type compares by value.
        Assert.Equal(lease, new ManagedClientLeaseStore(dir.File("managed_client_lease.json")).TryLoad());

        store.Delete();
        // After Delete, TryLoad goes back to null, the same as before any save.
        Assert.Null(store.TryLoad());
    }
}
