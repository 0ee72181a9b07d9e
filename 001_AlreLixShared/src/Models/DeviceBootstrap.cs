namespace AlreLix.Shared.Models;

/// <summary>
/// POST /api/device/bootstrap 的请求体：无凭据时以硬件信息向服务端申请设备身份。
/// </summary>
public class DeviceBootstrapRequestDto
{
    public string HardwareComponentsHash { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a bootstrap request may carry no hardware evidence at all.
    /// </summary>
    public DevicePassportEvidenceDto? PassportEvidence { get; set; }
}

/// <summary>
/// POST /api/device/passport/refresh 的请求体。
/// </summary>
public class DevicePassportRefreshRequestDto
{
    /// <summary>
    /// Nullable, so a refresh may be sent with no evidence.
    /// </summary>
    public DevicePassportEvidenceDto? PassportEvidence { get; set; }
}

/// <summary>
/// 硬件"护照"证据：各硬件锚点的哈希，取不到的锚点为 null。
/// </summary>
public class DevicePassportEvidenceDto
{
    /// <summary>
    /// Identifies the fingerprint scheme that produced the hashes below.
    /// </summary>
    public int FingerprintVersion { get; set; }
    public string? SystemUuidHash { get; set; }
    public string? SystemSerialHash { get; set; }
    public string? BaseboardSerialHash { get; set; }
    public string? BiosSerialHash { get; set; }
    public string? PrimaryDiskSerialHash { get; set; }
}
