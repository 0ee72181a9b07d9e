/*
 * Checks how notifications, cancellations and acks move between hub, service and client.
 * ConnectClient puts a real connected named-pipe pair into NamedPipeServer's private fields, so
 * the service's own send methods write lines to a reader the test holds;
 * RaiseClientConnectedForTest then runs the service's on-connect work. ReadUntilAsync reads one
 * JSON IpcMessage per line until a chosen message arrives, and Toasts picks the notification ids
 * out of ReceiveToast messages. The tests watch the spool, client buffer, cancellation store and
 * ack outbox the worker exposes to see where each item waits before delivery.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AlreLix.Service.Ipc;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Ipc;
using AlreLix.Shared.Models;
using Xunit;

namespace AlreLix.Tests.Service;

[Collection(ServiceHost.Collection)]
public class NotificationJobTests
{
    /// <summary>
    /// The pipe's accept loop needs a Windows user session, so the client's end is a plain connected pipe put
    /// where that loop puts an authenticated one; the service's own send methods then write to it.
    /// </summary>
    private static StreamReader ConnectClient(NamedPipeServer pipe)
    {
        // A fresh name per call keeps each test's pipe apart from any other.
        var name = "alrelix-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The accept is started before the client connects and awaited after it, so neither call
        // blocks the other; Connect gives up after 5000 ms.
        var accepted = server.WaitForConnectionAsync();
        client.Connect(5000);
        accepted.Wait();
        void Set(string field, object value) => typeof(NamedPipeServer).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(pipe, value);
        Set("_pipeStream", server);
        // AutoFlush writes each line out at once, so the reader sees it without the service
        // flushing.
        Set("_writer", new StreamWriter(server, Encoding.UTF8) { AutoFlush = true });
        // The flag is set last, once the stream and writer are in place.
        Set("_isAuthenticated", true);
        return new StreamReader(client, Encoding.UTF8);
    }

    private static async Task<List<IpcMessage>> ReadUntilAsync(StreamReader client, Func<IpcMessage, bool> last)
    {
        // One 20 s limit covers the whole read, so a message that never comes fails the test
        // instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var messages = new List<IpcMessage>();
        // At least one message is always read; reading stops once the newest message meets the
        // predicate, and every message before it is kept.
        while (messages.Count == 0 || !last(messages[^1]))
            messages.Add(JsonSerializer.Deserialize<IpcMessage>((await client.ReadLineAsync(timeout.Token))!)!);
        return messages;
    }

    /// <summary>
    /// A toast's PayloadJson is a NotificationDto; only its Id is kept.
    /// </summary>
    private static IEnumerable<string> Toasts(IEnumerable<IpcMessage> messages) =>
        messages.Where(m => m.Type == IpcCommandType.ReceiveToast).Select(m => JsonSerializer.Deserialize<NotificationDto>(m.PayloadJson!)!.Id);

    private static async Task<(ServiceHost Host, string DeviceId)> ConnectedServiceAsync()
    {
        var host = await ServiceHost.StartAsync();
        var creds = await host.ActivateAsync();
        await host.Worker.EnsureConnectedAsync("InitialServiceStart", CancellationToken.None);
        return (host, creds.DeviceId);
    }

    [Fact]
    public async Task APushWhileTheClientIsOfflineIsSpooledBufferedAndShownOnceWhenItConnects()
    {
        var (host, deviceId) = await ConnectedServiceAsync();
        await using var _ = host;
        var notice = new NotificationDto { Id = "n1", Title = "上课", Message = "请安静" };

        // The stand-in's licence is expired; delivery does not depend on it.
        await host.InvokeAsync(deviceId, "ReceiveNotification", notice);
        // n1 is pushed twice while no client is connected.
        await host.InvokeAsync(deviceId, "ReceiveNotification", notice);
        // Both receptions are logged, yet the spool and the buffer below hold n1 once.
        await ServiceHost.WaitUntilAsync(() => host.Log.Count(l => l.Contains("Received new notification n1")) == 2);
        Assert.True(host.Worker.NotificationSpool.Contains("n1"));
        Assert.Equal(new[] { "n1" }, host.Worker.ClientNotificationBuffer.GetPendingSnapshot().Select(n => n.Id));

        // Connecting and raising the event makes the service send what it buffered.
        using var client = ConnectClient(host.PipeServer);
        host.PipeServer.RaiseClientConnectedForTest();
        var onConnect = await ReadUntilAsync(client, m => Toasts(new[] { m }).Any());
        // After delivery n1 has left both the spool and the buffer.
        await ServiceHost.WaitUntilAsync(() => !host.Worker.NotificationSpool.Contains("n1") && host.Worker.ClientNotificationBuffer.PendingCount == 0);

        // The client's connect rebuilds the hub link; a repeat of n1 then goes nowhere, a new notice straight to the client.
        await ServiceHost.WaitUntilAsync(() => host.Log.Count(l => l.Contains("(READY)")) == 2);
        // The repeated n1 adds no toast and n3 does, so reading stops at n3 and the full toast
        // list is n1 then n3, each once.
        await host.InvokeAsync(deviceId, "ReceiveNotification", notice);
        await host.InvokeAsync(deviceId, "ReceiveNotification", new NotificationDto { Id = "n3", Title = "作业" });
        var later = await ReadUntilAsync(client, m => Toasts(new[] { m }).Contains("n3"));
        Assert.Equal(new[] { "n1", "n3" }, Toasts(onConnect.Concat(later)));
    }

    [Fact]
    public async Task ACancelBeforeDeliveryIsNeverShownItsCloseGoesOutAndTheCancelledAckClearsIt()
    {
        var (host, deviceId) = await ConnectedServiceAsync();
        await using var _ = host;
        var notice = new NotificationDto { Id = "n2", Title = "集合" };

        await host.InvokeAsync(deviceId, "ReceiveNotification", notice);
        // The cancel comes between two pushes of n2; the push after the cancel is not spooled or
        // buffered either.
        await host.InvokeAsync(deviceId, "CancelNotification", "n2");
        await host.InvokeAsync(deviceId, "ReceiveNotification", notice);
        await ServiceHost.WaitUntilAsync(() => host.Log.Count(l => l.Contains("Received new notification n2")) == 2);
        Assert.False(host.Worker.NotificationSpool.Contains("n2"));
        Assert.Equal(0, host.Worker.ClientNotificationBuffer.PendingCount);
        // Only a pending cancellation for n2 remains, waiting for a client.
        Assert.Equal(new[] { "n2" }, host.Worker.PendingClientCancellationStore.SnapshotIds());

        using var client = ConnectClient(host.PipeServer);
        host.PipeServer.RaiseClientConnectedForTest();
        // Reading stops at ClientStateChanged, so the close for n2 must arrive before it.
        var onConnect = await ReadUntilAsync(client, m => m.Type == IpcCommandType.ClientStateChanged);
        // The close's payload is the bare id n2, not a JSON-quoted string.
        Assert.Contains(onConnect, m => m.Type == IpcCommandType.CloseNotification && m.PayloadJson == "n2");
        Assert.Empty(Toasts(onConnect));

        await ServiceHost.WaitUntilAsync(() => host.Log.Count(l => l.Contains("(READY)")) == 2);
        // The ack's own flush skips while the link's ready-flush holds the gate; the next flush sends it.
        await host.Worker.ForwardAckForTest(new AckReceiptDto { MessageId = "n2", Status = AckStatus.Cancelled });
        // Each poll runs a flush and then checks whether n2 has left the cancellation store.
        await ServiceHost.WaitUntilAsync(async () => { await host.Worker.FlushAckOutboxForTest(); return !host.Worker.PendingClientCancellationStore.SnapshotIds().Any(); });
        // Exactly one SendAckReceipt call was recorded; its first argument is the ack.
        var ack = Assert.Single(await host.RecordAsync("SendAckReceipt")).GetProperty("json")[0];
        Assert.Equal(("n2", (int)AckStatus.Cancelled), (ack.GetProperty("messageId").GetString(), ack.GetProperty("status").GetInt32()));
    }

    [Fact]
    public async Task AcksReachTheHubAndOneThatFailedIsSentOnTheNextFlush()
    {
        await using var host = await ServiceHost.StartAsync();
        await host.ActivateAsync();

        // No hub link yet: the ack stays in the outbox file.
        await host.Worker.ForwardAckForTest(new AckReceiptDto { MessageId = "early", Status = AckStatus.Delivered });
        // The early ack is kept in the outbox by its message id.
        Assert.Equal(new[] { "early" }, host.Worker.AckOutbox.GetPendingMessageIds());

        // Once the worker starts and links the hub, the outbox must empty, meaning early was sent.
        await host.StartServiceAsync();
        await ServiceHost.WaitUntilAsync(() => !host.Worker.AckOutbox.GetPendingMessageIds().Any());
        await host.Worker.ForwardAckForTest(new AckReceiptDto { MessageId = "live", Status = AckStatus.Acknowledged });
        await ServiceHost.WaitUntilAsync(async () => (await host.RecordAsync("SendAckReceipt")).Count == 2);
        var acked = (await host.RecordAsync("SendAckReceipt")).Select(r => r.GetProperty("json")[0].GetProperty("messageId").GetString());
        // Both acks arrive, the one from the outbox before the live one.
        Assert.Equal(new[] { "early", "live" }, acked);
    }
}
