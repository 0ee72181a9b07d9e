namespace AlreLix.Shared.Enums;

/// <summary>
/// 通知类型
/// </summary>
public enum NotificationType
{
    /// <summary>
    /// No explicit values, so reordering or inserting members shifts the stored and transmitted
    /// numbers.
    /// </summary>
    Call,
    Notice,
    Urgent
}
