namespace AlreLix.Shared.Enums;

/// <summary>
/// 设备运行受限原因（客户端状态页据此显示提示）
/// </summary>
public enum OperationalRestrictionState
{
    /// <summary>不受限</summary>
    None = 0,
    /// <summary>授权到期，普通通知已暂停</summary>
    ExpiredRestricted,
    /// <summary>授权到期，处于宽限期</summary>
    ExpiredGracePeriod,
    /// <summary>授权已被吊销</summary>
    RevokedRestricted,
    /// <summary>需要重新激活</summary>
    ReprovisionRequired,
    /// <summary>系统时间不可信</summary>
    TimeUntrusted
}
