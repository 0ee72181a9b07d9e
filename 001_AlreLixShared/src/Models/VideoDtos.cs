namespace AlreLix.Shared.Models;

/// <summary>
/// 视频播放指令（hub ReceiveVideoCommand），过期后不再播放。
/// </summary>
public class VideoCommandDto
{
    public string CommandId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// A command is reported Failed and never relayed once UtcNow is later than this.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>
/// 视频播放状态上报（POST /api/video/status）。
/// </summary>
public class VideoPlaybackStatusReportDto
{
    public string CommandId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public VideoPlaybackState State { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the time the report object is created.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Only these two states are reported. A relay failure produces Accepted followed by Failed for the
/// same command.
/// </summary>
public enum VideoPlaybackState
{
    /// <summary>服务已收到指令</summary>
    Accepted,
    /// <summary>播放失败（过期或客户端未连接）</summary>
    Failed
}
