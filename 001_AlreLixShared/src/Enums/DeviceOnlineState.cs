namespace AlreLix.Shared.Enums;

/// <summary>
/// 设备在线状态
/// </summary>
public enum DeviceOnlineState
{
    /// <summary>离线</summary>
    Offline = 0,
    /// <summary>在线</summary>
    Online = 1,
    /// <summary>降级</summary>
    Degraded = 2
}
