/*
 * Unit tests for shared helpers: the client notification buffer, the notification and command
 * deduplicators, and the command type table. The command deduplicator keeps a ledger file in a
 * per-test temp folder, and reloading that file must keep claims, completions and cached results.
 */
using AlreLix.Shared.Models;
using AlreLix.Shared.Services;
using Xunit;

namespace AlreLix.Tests.Shared;

public class ClientNotificationBufferTests
{
    /// <summary>
    /// Builds a notification with an id and an optional expiry time.
    /// </summary>
    private static NotificationDto N(string id, DateTimeOffset? expiresAt = null) => new() { Id = id, ExpiresAt = expiresAt };

    [Fact]
    public async Task DeliversWhenConnectedAndBuffersInOrderWhenNot()
    {
        var buffer = new ClientNotificationBuffer();
        var sent = new List<string>();
        var connected = false;
        // Records the id of every notification sent and always reports success.
        Task<bool> Send(NotificationDto n) { sent.Add(n.Id); return Task.FromResult(true); }

        // While disconnected, DeliverOrBufferAsync returns false and holds each notification in
        // arrival order.
        Assert.False(await buffer.DeliverOrBufferAsync(N("a"), () => connected, Send));
        Assert.False(await buffer.DeliverOrBufferAsync(N("b"), () => connected, Send));
        Assert.Empty(sent);
        Assert.Equal(new[] { "a", "b" }, buffer.GetPendingSnapshot().Select(n => n.Id));

        connected = true;
        // Once connected, a flush sends both buffered items in order and returns the count, 2.
        // After that, "c" goes out directly, so the send order is a, b, c.
        Assert.Equal(2, await buffer.FlushAsync(() => connected, Send));
        Assert.True(await buffer.DeliverOrBufferAsync(N("c"), () => connected, Send));
        Assert.Equal(new[] { "a", "b", "c" }, sent);
    }

    [Fact]
    public async Task FlushStopsAtFirstFailedSendAndKeepsTheRest()
    {
        var buffer = new ClientNotificationBuffer();
        buffer.Enqueue(N("a"));
        buffer.Enqueue(N("b"));
        buffer.Enqueue(N("c"));

        // Only "a" sends successfully: the flush returns 1 and leaves "b" and "c" queued in their
        // original order.
        var flushed = await buffer.FlushAsync(() => true, n => Task.FromResult(n.Id == "a"));

        Assert.Equal(1, flushed);
        Assert.Equal(new[] { "b", "c" }, buffer.GetPendingSnapshot().Select(n => n.Id));
    }

    [Fact]
    public async Task ExpiredItemsAreDroppedEvenWhileOffline()
    {
        var buffer = new ClientNotificationBuffer();
        var now = DateTimeOffset.UtcNow;
        buffer.Enqueue(N("old", now.AddSeconds(-1)));
        buffer.Enqueue(N("live", now.AddMinutes(5)));

        // The third argument is the time used to judge expiry. Even with the connection reported
        // down, "old", which expired one second before that time, is dropped.
        await buffer.FlushAsync(() => false, _ => Task.FromResult(true), now);

        Assert.Equal(new[] { "live" }, buffer.GetPendingSnapshot().Select(n => n.Id));
    }
}

public class ClientNotificationDeduplicatorTests
{
    [Fact]
    public void RepeatedIdIsRefused()
    {
        var dedup = new ClientNotificationDeduplicator();
        Assert.True(dedup.TryProcess("n1"));
        Assert.False(dedup.TryProcess("n1"));
        Assert.True(dedup.IsProcessed("n1"));
        // A whitespace-only id is refused.
        Assert.False(dedup.TryProcess(" "));
    }
}

public class DeviceCommandDeduplicatorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own folder and ledger.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("alrelix-ledger-").FullName;
    private string Ledger => Path.Combine(_dir, "command_ledger.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ClaimInFlightCompletedAndCachedResultSurviveANewInstance()
    {
        var dedup = new DeviceCommandDeduplicator(ledgerFilePath: Ledger);
        Assert.Equal(CommandClaimResult.Claimed, dedup.TryDurablyClaim("c1"));
        // Claiming the same command again before it completes gives InFlight, not a second
        // Claimed.
        Assert.Equal(CommandClaimResult.InFlight, dedup.TryDurablyClaim("c1"));

        dedup.CompleteExecution("c1", new DeviceCommandResultDto { CommandId = "c1", ResultCode = 0, ResultMessage = "ok" });
        Assert.Equal(CommandClaimResult.AlreadyCompleted, dedup.TryDurablyClaim("c1"));

        var reloaded = new DeviceCommandDeduplicator(ledgerFilePath: Ledger);
        // A new instance reading the same ledger still sees the completion and the cached result
        // message.
        Assert.Equal(CommandClaimResult.AlreadyCompleted, reloaded.TryDurablyClaim("c1"));
        Assert.True(reloaded.TryGetCachedResult("c1", out var cached));
        Assert.Equal("ok", cached!.ResultMessage);
    }

    [Theory]
    [InlineData("")]
    [InlineData("{ not json")]
    public void EmptyOrCorruptLedgerRefusesClaimsUntilClear(string content)
    {
        // An empty or malformed ledger makes every claim return StorageError. Clear then resets
        // the ledger so claims succeed again.
        File.WriteAllText(Ledger, content);
        var dedup = new DeviceCommandDeduplicator(ledgerFilePath: Ledger);

        Assert.Equal(CommandClaimResult.StorageError, dedup.TryDurablyClaim("c1"));
        dedup.Clear();
        Assert.Equal(CommandClaimResult.Claimed, dedup.TryDurablyClaim("c1"));
    }
}

public class DeviceCommandTypesTests
{
    [Fact]
    public void IsSupportedIgnoresCase()
    {
        // Type names match ignoring case, and a null name is not supported.
        Assert.True(DeviceCommandTypes.IsSupported("selfcheck"));
        Assert.True(DeviceCommandTypes.IsSupported("RESTARTCLIENT"));
        Assert.False(DeviceCommandTypes.IsSupported("FormatDisk"));
        Assert.False(DeviceCommandTypes.IsSupported(null));
    }

    [Fact]
    public void DefaultTtlsPerType()
    {
        // "self_check" with an underscore gets the same five minutes as RefreshConfig. Reconnect
        // and null both get two minutes.
        Assert.Equal(TimeSpan.FromMinutes(5), DeviceCommandTypes.GetDefaultTtl("self_check"));
        Assert.Equal(TimeSpan.FromMinutes(5), DeviceCommandTypes.GetDefaultTtl("RefreshConfig"));
        Assert.Equal(TimeSpan.FromMinutes(2), DeviceCommandTypes.GetDefaultTtl("Reconnect"));
        Assert.Equal(TimeSpan.FromMinutes(2), DeviceCommandTypes.GetDefaultTtl(null));
    }
}
