namespace AlreLix.Shared.Models;

/// <summary>
/// 配对会话（配对码及其有效期）。获取失败时 State 为 Failed，ErrorMessage 说明原因。
/// </summary>
public class PairingSessionDto
{
    public string Code { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public PairingPurpose Purpose { get; set; }
    public PairingSessionState State { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// 配对用途；IPC 请求中按名称传递。
/// </summary>
public enum PairingPurpose
{
    /// <summary>首次激活绑定</summary>
    FirstActivation,
    /// <summary>添加任课教师</summary>
    AddTeacher,
    /// <summary>绑定</summary>
    Binding,
    /// <summary>恢复</summary>
    Recovery,
    /// <summary>手动解锁（未指明用途时的默认）</summary>
    ManualUnlock
}

public enum PairingSessionState
{
    /// <summary>配对码有效</summary>
    Active,
    /// <summary>获取失败</summary>
    Failed
}
