using System.Text.Json;

namespace AlreLix.Service.Services;

/// <summary>
/// Durable set of notification ids the server cancelled while the client has not yet confirmed
/// closing them (tombstones). They are re-sent to the client on every reconnect and cleared by
/// the Cancelled ack. Ids compare case-insensitively. Backed by a JSON file written atomically.
/// </summary>
public sealed class PendingClientCancellationStore
{
    private readonly string _filePath;
    private readonly Action<string>? _log;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);

    public PendingClientCancellationStore(string filePath, Action<string>? log = null)
    {
        _filePath = filePath;
        _log = log;
        try
        {
            if (File.Exists(_filePath))
                _ids = new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllBytes(_filePath)) ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[PendingClientCancellationStore] Unreadable store '{_filePath}': {ex.Message}. Starting empty.");
        }
    }

    public IEnumerable<string> SnapshotIds()
    {
        _lock.Wait();
        try { return _ids.ToList(); }
        finally { _lock.Release(); }
    }

    /// <summary>False when the id is blank or the change could not be persisted.</summary>
    public Task<bool> AddAsync(string id, CancellationToken ct = default) => ChangeAsync(id, add: true, ct);

    /// <summary>True also when the id was already absent.</summary>
    public Task<bool> RemoveAsync(string id, CancellationToken ct = default) => ChangeAsync(id, add: false, ct);

    private async Task<bool> ChangeAsync(string id, bool add, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_ids.Contains(id) == add) return true;
            var working = new HashSet<string>(_ids, StringComparer.OrdinalIgnoreCase);
            if (add) working.Add(id); else working.Remove(id);
            try
            {
                AtomicFile.WriteAllBytes(_filePath, JsonSerializer.SerializeToUtf8Bytes(working));
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[PendingClientCancellationStore] Failed to save store: {ex.Message}");
                return false;
            }
            _ids = working;
            return true;
        }
        finally { _lock.Release(); }
    }
}
