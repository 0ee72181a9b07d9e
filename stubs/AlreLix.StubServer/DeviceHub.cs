// Stand-in for the school's cloud server: the device hub at /hubs/device. It records every call a device
// makes; the device was already checked (X-Device-Id / X-Device-Token) before negotiate and connect.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace AlreLix.StubServer;

public sealed class DeviceHub : Hub
{
    private readonly StubState _state;

    public DeviceHub(StubState state) => _state = state;

    private string DeviceId => (string)Context.GetHttpContext()!.Items[StubServerApp.DeviceIdItem]!;

    public override Task OnConnectedAsync()
    {
        Context.Items[StubServerApp.DeviceIdItem] = DeviceId;
        _state.AddConnection(DeviceId, Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _state.RemoveConnection((string)Context.Items[StubServerApp.DeviceIdItem]!, Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public Task SendHeartbeatWithReport(JsonElement heartbeat) => Interlocked.Decrement(ref _state.HeartbeatsToRefuse) >= 0
        ? throw new HubException("Heartbeat refused (Stub:RefuseHeartbeats)")
        : Record(nameof(SendHeartbeatWithReport), heartbeat);

    public Task SendHeartbeat(JsonElement classId) => Record(nameof(SendHeartbeat), classId);

    public Task SendAckReceipt(JsonElement ack) => Record(nameof(SendAckReceipt), ack);

    public Task ReportCommandResult(JsonElement result) => Record(nameof(ReportCommandResult), result);

    public Task SendHealthReport(JsonElement report) => Record(nameof(SendHealthReport), report);

    private Task Record(string method, JsonElement arg)
    {
        _state.Record("hub", (string)Context.Items[StubServerApp.DeviceIdItem]!, method, new JsonArray(JsonSerializer.SerializeToNode(arg)));
        return Task.CompletedTask;
    }
}
