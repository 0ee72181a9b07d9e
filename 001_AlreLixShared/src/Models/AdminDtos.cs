/*
 * Holds aggregate counts for an admin dashboard and the body of a remote command request; the
 * offline count is derived rather than stored.
 */
using AlreLix.Shared.Enums;

namespace AlreLix.Shared.Models;

public class AdminMetricsDto
{
    public int TotalTenants { get; set; }
    public int TotalClassrooms { get; set; }
    public int TotalDevices { get; set; }
    public int OnlineDevices { get; set; }
    /// <summary>
    /// Clamped at zero so an online count above the total never yields a negative offline count.
    /// </summary>
    public int OfflineDevices => Math.Max(0, TotalDevices - OnlineDevices);
    public int TodayNotifications { get; set; }
    public int AbnormalDevices { get; set; }
}

public class RemoteCommandRequestDto
{
    public string Command { get; set; } = string.Empty;
    public string? Parameters { get; set; }
}
