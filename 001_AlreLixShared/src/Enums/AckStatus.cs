namespace AlreLix.Shared.Enums;

/// <summary>
/// 送达回执状态
/// </summary>
public enum AckStatus
{
    /// <summary>已发送</summary>
    Sent = 0,
    /// <summary>已送达端上</summary>
    Delivered = 1,
    /// <summary>已确认</summary>
    Acknowledged = 2,
    /// <summary>超时</summary>
    Timeout = 3,
    /// <summary>失败</summary>
    Failed = 4
}
