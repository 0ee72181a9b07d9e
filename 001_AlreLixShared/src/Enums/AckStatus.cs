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
    Failed = 4,
    /// <summary>通知已撤回，客户端已关闭</summary>
    Cancelled = 5,
    /// <summary>同 Delivered（客户端已显示）</summary>
    Displayed = Delivered,
    /// <summary>同 Timeout（倒计时结束自动关闭）</summary>
    CountdownExpired = Timeout
}
