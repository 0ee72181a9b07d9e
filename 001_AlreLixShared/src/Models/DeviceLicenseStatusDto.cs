namespace AlreLix.Shared.Models;

/// <summary>
/// 设备授权状态（服务端推送 ReceiveLicenseStatus / 拉取授权接口），服务端同时把它作为离线租约存入 license_lease.json。
/// Status 取值如 "Valid"、"Expired"、"OfflineGrace"、"OfflineRestricted"、"TimeUntrusted"。
/// </summary>
public class DeviceLicenseStatusDto
{
    /// <summary>
    /// When a stored lease is loaded, the service may replace this with "TimeUntrusted", "Expired",
    /// "OfflineRestricted" or "OfflineGrace". The value on disk is then not the one in use.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public int RemainingDays { get; set; }
    public int RemainingHours { get; set; }
    public DateTimeOffset? LicensedUntilUtc { get; set; }
    /// <summary>离线容灾宽限的截止时间；超过后普通通知暂停。</summary>
    public DateTimeOffset? OfflineGraceUntilUtc { get; set; }
    /// <summary>服务端签发该状态时的服务器时间，用于本地时钟可信度判断。</summary>
    public DateTimeOffset? ServerNowUtc { get; set; }
    public bool CanReceiveNormalNotifications { get; set; }
    /// <summary>
    /// The service turns this on and normal notifications off when it marks the lease
    /// "TimeUntrusted".
    /// </summary>
    public bool CanReceiveEmergencyNotifications { get; set; }
    public string? Message { get; set; }
}
