using System.Text.Json;

namespace AlreLix.Service.Services;

/// <summary>
/// Persists the single current <see cref="ManagedClientLease"/> so a restarted service can adopt
/// the client it launched. Written atomically like the other stores.
/// </summary>
public sealed class ManagedClientLeaseStore
{
    private readonly string _filePath;

    public ManagedClientLeaseStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "managed_client_lease.json");
    }

    /// <summary>Null when there is no lease or it cannot be read.</summary>
    public ManagedClientLease? TryLoad()
    {
        try
        {
            return File.Exists(_filePath) ? JsonSerializer.Deserialize<ManagedClientLease>(File.ReadAllBytes(_filePath)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Throws on failure; the watchdog then kills the launched client (fail-closed).</summary>
    public void Save(ManagedClientLease lease) => AtomicFile.WriteAllBytes(_filePath, JsonSerializer.SerializeToUtf8Bytes(lease));

    /// <summary>Never throws.</summary>
    public void Delete()
    {
        try { File.Delete(_filePath); } catch { /* best effort */ }
    }
}

/// <summary>In-memory record of the client the watchdog manages.</summary>
public sealed class ManagedClientInfo
{
    public int ProcessId { get; set; }
    public uint SessionId { get; set; }
    public string LaunchToken { get; set; } = "";
    /// <summary>Process start time, UTC.</summary>
    public DateTime LaunchTimeUtc { get; set; }
}
