namespace AlreLix.Shared.Models;

/// <summary>
/// 远程升级指令（hub StartDeviceUpdate）。ManifestSignature 是对 ExpectedSha256 的签名，见 Security.UpdatePackageSigner。
/// </summary>
public class StartDeviceUpdateCommand
{
    public string UpdateRunId { get; set; } = string.Empty;
    public string ReleaseId { get; set; } = string.Empty;
    public string TargetVersion { get; set; } = string.Empty;
    /// <summary>升级包 SHA-256（十六进制）</summary>
    public string ExpectedSha256 { get; set; } = string.Empty;
    public string ManifestSignature { get; set; } = string.Empty;
    /// <summary>超过此时间的指令不再执行</summary>
    public DateTimeOffset DeadlineAtUtc { get; set; }
}

/// <summary>
/// 升级包内的 manifest.json（FormatVersion 必须为 1；Architecture 为 "any" 或 win-x64/arm64/x86 等）。
/// </summary>
public class UpdateManifestV1
{
    public int FormatVersion { get; set; }
    public string Architecture { get; set; } = string.Empty;
}

/// <summary>
/// 升级进度上报（POST /api/device/update-runs/{runId}/status）。
/// Status: Downloading、Verified、Installing、Failed、TimedOut。
/// </summary>
public class DeviceUpdateReportRequest
{
    public string Status { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}
