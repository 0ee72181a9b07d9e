namespace AlreLix.Shared.Models;

/// <summary>
/// 远程诊断包指令（hub GenerateSupportBundle）。MaxSizeBytes ≤0 时按 5 MiB。
/// </summary>
public class GenerateSupportBundleCommand
{
    public string SupportBundleId { get; set; } = string.Empty;
    /// <summary>
    /// Time by which the bundle is due.
    /// </summary>
    public DateTimeOffset DeadlineAtUtc { get; set; }
    /// <summary>
    /// For example, 0 or -1 gives 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    public long MaxSizeBytes { get; set; }
}

/// <summary>
/// 诊断包内的 manifest.json
/// </summary>
public class SupportBundleManifestV1
{
    /// <summary>
    /// Defaults to 1, matching the V1 type.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string SupportBundleId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public string ServiceVersion { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    /// <summary>
    /// A string here, while the heartbeat carries an int ProtocolVersion.
    /// </summary>
    public string ProtocolVersion { get; set; } = string.Empty;
}

/// <summary>
/// 诊断包内的 runtime.json（运行时快照）
/// </summary>
public class SupportRuntimeSnapshotV1
{
    public string ServiceVersion { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public long ServiceUptimeSeconds { get; set; }
    public bool WpfProcessAvailable { get; set; }
    public string SignalRState { get; set; } = string.Empty;
    public DateTimeOffset? LastSignalRConnectedAtUtc { get; set; }
    public DateTimeOffset? LastSignalRDisconnectedAtUtc { get; set; }
    /// <summary>
    /// Both values are whole milliseconds.
    /// </summary>
    public int HttpsPingLatencyMs { get; set; }
    public int ClockOffsetMs { get; set; }
    public string IpcState { get; set; } = string.Empty;
    public string TtsState { get; set; } = string.Empty;
}

/// <summary>
/// 诊断包失败上报（POST /api/device/support-bundles/{id}/failed）
/// </summary>
public class SupportBundleFailureReportDto
{
    public string ErrorCode { get; set; } = string.Empty;
}

/// <summary>
/// 一条诊断事件（写入诊断包的 events.ndjson）
/// </summary>
public class SupportDiagnosticEvent
{
    /// <summary>
    /// Defaults to the time the object is created. A deserialized event keeps the value read from
    /// the file.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
}
