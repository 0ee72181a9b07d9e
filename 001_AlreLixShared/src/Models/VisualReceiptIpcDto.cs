namespace AlreLix.Shared.Models;

/// <summary>
/// 客户端显示通知后截取的视觉回执（JPEG），经管道交给服务上传。
/// </summary>
public class VisualReceiptIpcDto
{
    public string NotificationId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a receipt may arrive without image bytes.
    /// </summary>
    public byte[]? JpegBytes { get; set; }
}
