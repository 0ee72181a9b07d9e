/*
 * Describes one device health snapshot as a set of pass/fail checks plus a summary status and
 * message, along with a separate TTS availability result. Defaults assume a running service, an
 * unknown client heartbeat age and an Offline summary.
 */
namespace AlreLix.Shared.Models;

public class DeviceHealthReportDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public bool ServiceRunning { get; set; } = true;
    /// <summary>
    /// Starts at -1, a value no real age in seconds can take, so it is told apart from a measured
    /// age.
    /// </summary>
    public int ClientHeartbeatAgeSeconds { get; set; } = -1;
    public bool ClientConnected { get; set; }
    public bool DnsOk { get; set; }
    public bool HttpsOk { get; set; }
    public bool SignalROk { get; set; }
    public bool CredentialsOk { get; set; }
    public bool DataDirectoryWritable { get; set; }
    public bool PipeOk { get; set; }
    public bool TtsOk { get; set; }
    public string OverallStatus { get; set; } = "Offline";
    public DateTimeOffset CheckedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string DiagnosticMessage { get; set; } = "All checks passed.";

    // Aliases for the check properties above
    public bool IsTtsAvailable { get => TtsOk; set => TtsOk = value; }
    /// <summary>
    /// The aliases do not match the check names: UI process running reads ClientConnected and
    /// network reachable reads HttpsOk, so setting an alias overwrites that check.
    /// </summary>
    public bool IsUiProcessRunning { get => ClientConnected; set => ClientConnected = value; }
    public bool IsNetworkReachable { get => HttpsOk; set => HttpsOk = value; }
    public bool IsDnsResolved { get => DnsOk; set => DnsOk = value; }
}

public class TtsCheckResultDto
{
    public bool Available { get; set; }
    public int VoiceCount { get; set; }
}
