using AlreLix.Shared.Enums;

namespace AlreLix.Shared.Models;

/// <summary>
/// A device's online state as pushed to teacher connections.
/// </summary>
public class DeviceStatusDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    public DeviceOnlineState State { get; set; } = DeviceOnlineState.Offline;
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
