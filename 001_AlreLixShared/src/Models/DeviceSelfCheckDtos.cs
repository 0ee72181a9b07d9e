namespace AlreLix.Shared.Models;

/// <summary>
/// 远程自检请求（SelfCheck 命令的 Parameters JSON）；缺省时按默认值执行。
/// </summary>
public class DeviceSelfCheckRequestDto
{
    /// <summary>
    /// Nullable here, but the result always carries non-null strings.
    /// </summary>
    public string? SelfCheckId { get; set; }
    public string? CorrelationId { get; set; }
    /// <summary>网络探测超时（秒），≤0 时用默认值</summary>
    public int TimeoutSeconds { get; set; }
}

/// <summary>
/// 自检结果：各检查项及总体状态（有 Fail 即 Fail，否则有 Warn 即 Warn）。
/// </summary>
public class DeviceSelfCheckResultDto
{
    public string SelfCheckId { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset CompletedAtUtc { get; set; }
    public SelfCheckStatus OverallStatus { get; set; }
    public List<SelfCheckItemDto> Checks { get; set; } = new();
}

/// <summary>
/// 单个自检项
/// </summary>
public class SelfCheckItemDto
{
    public string Name { get; set; } = string.Empty;
    public SelfCheckStatus Status { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Null where a check has no latency to report.
    /// </summary>
    public long? LatencyMs { get; set; }
}

/// <summary>
/// Values are numbered 0 to 3 in declaration order. Reordering them changes any value stored or
/// sent as an integer.
/// </summary>
public enum SelfCheckStatus
{
    /// <summary>通过</summary>
    Pass,
    /// <summary>警告</summary>
    Warn,
    /// <summary>失败</summary>
    Fail,
    /// <summary>未执行</summary>
    Skipped
}
