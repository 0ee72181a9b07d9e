using AlreLix.Shared.Models;
using Microsoft.Extensions.Logging;

namespace AlreLix.Service.Services;

/// <summary>
/// Tells when the local clock cannot be trusted for licence decisions, so a lease cannot be
/// stretched by setting the clock back. It keeps the latest server time it was given together
/// with the system uptime at that moment: the local clock is untrusted when it reads earlier than
/// the lease's own ServerNowUtc, or than the recorded server time plus the uptime elapsed since,
/// by more than <see cref="Tolerance"/>. A clock running ahead does not stretch a lease.
/// </summary>
public sealed class ClockTrustEvaluator
{
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

    private readonly ILogger<ClockTrustEvaluator> _logger;
    private readonly object _lock = new();
    private DateTimeOffset? _serverUtc;
    private long _uptimeMsAtServerUtc;

    public ClockTrustEvaluator(ILogger<ClockTrustEvaluator> logger)
    {
        _logger = logger;
    }

    public void RecordServerTime(DateTimeOffset? serverNowUtc)
    {
        if (serverNowUtc is null) return;
        lock (_lock)
        {
            _serverUtc = serverNowUtc.Value;
            _uptimeMsAtServerUtc = Environment.TickCount64;
        }
        _logger.LogDebug("Recorded server time {ServerUtc:o} (local {LocalUtc:o})", serverNowUtc.Value, DateTimeOffset.UtcNow);
    }

    public (bool IsUntrusted, string? Reason) Evaluate(DeviceLicenseStatusDto license)
    {
        var local = DateTimeOffset.UtcNow;
        DateTimeOffset? serverUtc;
        long uptimeMs;
        lock (_lock)
        {
            serverUtc = _serverUtc;
            uptimeMs = _uptimeMsAtServerUtc;
        }

        if (license?.ServerNowUtc is { } leaseServerUtc && local < leaseServerUtc - Tolerance)
            return (true, $"Local clock {local:u} is earlier than the server time {leaseServerUtc:u} the lease was issued at.");
        if (serverUtc is { } recorded)
        {
            // Uptime keeps counting while the wall clock is changed, so the server time plus the
            // uptime since is a floor for the real time now.
            var expected = recorded + TimeSpan.FromMilliseconds(Environment.TickCount64 - uptimeMs);
            if (local < expected - Tolerance)
                return (true, $"Local clock {local:u} lags the server-derived time {expected:u} by more than {Tolerance.TotalMinutes} minutes.");
        }
        return (false, null);
    }
}
