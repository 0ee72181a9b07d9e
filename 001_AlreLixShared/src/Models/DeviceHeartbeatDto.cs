namespace AlreLix.Shared.Models;

/// <summary>
/// 设备心跳（hub 方法 SendHeartbeatWithReport 的参数）。
/// </summary>
public class DeviceHeartbeatDto
{
    public string ServiceVersion { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    /// <summary>
    /// An int here, while the support bundle manifest carries ProtocolVersion as a string.
    /// </summary>
    public int ProtocolVersion { get; set; }
    public string OsVersion { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    /// <summary>客户端进程是否已通过管道连接</summary>
    public bool ClientProcessAvailable { get; set; }
    public string CorrelationId { get; set; } = string.Empty;
}
