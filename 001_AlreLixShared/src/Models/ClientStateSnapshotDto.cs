using AlreLix.Shared.Enums;

namespace AlreLix.Shared.Models;

/// <summary>
/// 服务发给客户端的权威状态快照（绑定、授权、云端连接）。客户端按 ServiceInstanceId / ServiceEpoch / StateRevision 丢弃旧快照。
/// </summary>
public class ClientStateSnapshotDto
{
    /// <summary>
    /// BindingState and ProvisioningState are set together by the service: Activated/"Activated"
    /// only while the server reports an active teacher binding.
    /// </summary>
    public DeviceBindingState BindingState { get; set; } = DeviceBindingState.Unactivated;
    /// <summary>"Unactivated"、"Activated"、"ReprovisionRequired"</summary>
    public string ProvisioningState { get; set; } = string.Empty;
    /// <summary>"Valid"、"Expired"、"ExpiredRestricted"、"RevokedRestricted"、"TimeUntrusted" 等</summary>
    public string LicenseStatus { get; set; } = string.Empty;
    public OperationalRestrictionState RestrictionState { get; set; } = OperationalRestrictionState.None;
    public string DeviceId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string? ClassId { get; set; }
    public string? ClassDisplayName { get; set; }
    /// <summary>
    /// ClassroomId and ClassroomDisplayName are filled with the same values as ClassId and
    /// ClassDisplayName.
    /// </summary>
    public string? ClassroomId { get; set; }
    public string? ClassroomDisplayName { get; set; }
    /// <summary>
    /// RemainingDays and RemainingHours are 0 once the lease counts as expired, while
    /// LicensedUntilUtc is still passed through.
    /// </summary>
    public int RemainingDays { get; set; }
    public int RemainingHours { get; set; }
    public DateTimeOffset? LicensedUntilUtc { get; set; }
    public bool CanRenew { get; set; }
    public bool CanReceiveNormalNotifications { get; set; }
    public bool CloudConnected { get; set; }
    /// <summary>SignalRNotificationContract.Channel 的取值，或 "NotApplicable"</summary>
    public string RealtimeChannelState { get; set; } = string.Empty;
    public string? ChannelDetail { get; set; }
    /// <summary>
    /// Null until a heartbeat has succeeded.
    /// </summary>
    public DateTimeOffset? LastSuccessfulHeartbeatUtc { get; set; }
    public int BoundTeacherCount { get; set; }
    public long ConnectionGeneration { get; set; }
    /// <summary>
    /// ServiceEpoch, ServiceInstanceId and StateRevision are copied on every build, including the
    /// unactivated one.
    /// </summary>
    public long ServiceEpoch { get; set; }
    public string? ServiceInstanceId { get; set; }
    public long StateRevision { get; set; }
}
