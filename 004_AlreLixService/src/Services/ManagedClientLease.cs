/*
 * Immutable record of one launched client process: process id, session, launch token, start time,
 * executable path and creation time.
 */
namespace AlreLix.Service.Services;

public sealed record ManagedClientLease
{
    public int ProcessId { get; init; }
    public uint SessionId { get; init; }
    public string LaunchToken { get; init; } = "";
    public long ProcessStartTimeUtcTicks { get; init; }
    public string ClientExePath { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }
}
