/*
 * Defines the command names a device accepts, their default lifetimes, the status vocabulary and
 * the command record exchanged about a device. Support checks ignore case, and a record starts
 * Pending until it reaches one of the four terminal statuses.
 */
namespace AlreLix.Shared.Models;

public static class DeviceCommandTypes
{
    public const string SelfCheck = "SelfCheck";
    public const string RestartClient = "RestartClient";
    public const string Reconnect = "Reconnect";
    public const string RefreshConfig = "RefreshConfig";

    public static readonly string[] AllSupported = { SelfCheck, RestartClient, Reconnect, RefreshConfig };

    /// <summary>
    /// Returns false for null, empty or whitespace input; otherwise it matches the four names
    /// ignoring case, so "selfcheck" is accepted.
    /// </summary>
    public static bool IsSupported(string? commandType)
    {
        if (string.IsNullOrWhiteSpace(commandType)) return false;
        return AllSupported.Contains(commandType, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower-cases the name before matching, so "SelfCheck" maps to five minutes; snake_case
    /// spellings also match, and null or unknown names fall back to two minutes.
    /// </summary>
    public static TimeSpan GetDefaultTtl(string? commandType)
    {
        return commandType?.ToLowerInvariant() switch
        {
            "restartclient" or "restart_client" => TimeSpan.FromMinutes(2),
            "reconnect" => TimeSpan.FromMinutes(2),
            "refreshconfig" or "refresh_config" => TimeSpan.FromMinutes(5),
            "selfcheck" or "self_check" => TimeSpan.FromMinutes(5),
            _ => TimeSpan.FromMinutes(2)
        };
    }
}

public static class DeviceCommandStatuses
{
    public const string Pending = "Pending";
    public const string Dispatched = "Dispatched";
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
    public const string TimedOut = "TimedOut";
    public const string Expired = "Expired";

    /// <summary>
    /// Comparison is exact and case-sensitive; of the six statuses here, Pending and Dispatched are
    /// the two that are not terminal.
    /// </summary>
    public static bool IsTerminal(string status) =>
        status == Succeeded || status == Failed || status == TimedOut || status == Expired;
}

public class DeviceCommandDto
{
    public string CommandId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string CommandType { get; set; } = string.Empty;
    public string? Parameters { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// No default is assigned, so this stays at DateTimeOffset's default value until a caller sets
    /// it.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    public string Status { get; set; } = DeviceCommandStatuses.Pending;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public long? DurationMs { get; set; }
    public int? ResultCode { get; set; }
    public string? ResultMessage { get; set; }
}
