namespace AlreLix.Shared.Models;

/// <summary>
/// The outcome of one remote command, reported to the hub and kept in the command ledger.
/// </summary>
public class DeviceCommandResultDto
{
    public string CommandId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Status { get; set; } = DeviceCommandStatuses.Succeeded;
    public int ResultCode { get; set; }
    public string ResultMessage { get; set; } = string.Empty;
    public long? ExecutionDurationMs { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
