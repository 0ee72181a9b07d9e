/*
 * Carries one message's delivery acknowledgement for a class, defaulting to Delivered status
 * stamped with the current UTC time.
 */
using AlreLix.Shared.Enums;

namespace AlreLix.Shared.Models;

public class AckReceiptDto
{
    public string MessageId { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    public AckStatus Status { get; set; } = AckStatus.Delivered;
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public string? Remark { get; set; }
}
