using AlreLix.Shared.Enums;

namespace AlreLix.Shared.Models;

/// <summary>
/// A teacher's notification as the hub pushes it and the client shows it; Id is the de-duplication and ack key.
/// </summary>
public class NotificationDto
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string? ClassId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public NotificationType Type { get; set; } = NotificationType.Notice;
    public int DurationSeconds { get; set; }
    public bool Shake { get; set; }
    public bool Voice { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}
