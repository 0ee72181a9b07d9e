namespace AlreLix.Shared.Enums;

/// <summary>
/// 设备与教师工作台的绑定状态
/// </summary>
public enum DeviceBindingState
{
    /// <summary>未激活/未绑定</summary>
    Unactivated = 0,
    /// <summary>已激活/已绑定</summary>
    Activated = 1,
    /// <summary>同 Unactivated</summary>
    Unbound = Unactivated,
    /// <summary>同 Activated</summary>
    Bound = Activated
}
