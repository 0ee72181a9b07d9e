using System.Text.Json;
using AlreLix.Shared.Models;

namespace AlreLix.Service.Services;

/// <summary>
/// Durable outbox of acks waiting for the server. An ack is persisted before it is sent and
/// leaves only when the sender reports success, so a restart or a dropped hub cannot lose it.
/// One entry is kept per message id and status. Backed by a JSON file written atomically.
/// </summary>
public sealed class NotificationAckOutbox
{
    private readonly string _filePath;
    private readonly Action<string>? _log;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private List<Entry> _entries = new();

    private sealed class Entry
    {
        public AckReceiptDto Ack { get; set; } = new();
    }

    public NotificationAckOutbox(string filePath, Action<string>? log = null)
    {
        _filePath = filePath;
        _log = log;
        try
        {
            if (File.Exists(_filePath))
                _entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(_filePath))?
                    .Where(e => e?.Ack != null && !string.IsNullOrWhiteSpace(e.Ack.MessageId)).ToList() ?? new();
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[NotificationAckOutbox] Unreadable outbox '{_filePath}': {ex.Message}. Starting empty.");
        }
    }

    public int Count
    {
        get
        {
            _lock.Wait();
            try { return _entries.Count; }
            finally { _lock.Release(); }
        }
    }

    public IEnumerable<string> GetPendingMessageIds()
    {
        _lock.Wait();
        try { return _entries.Select(e => e.Ack.MessageId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
        finally { _lock.Release(); }
    }

    /// <summary>False when the ack could not be persisted (memory is left unchanged).</summary>
    public async Task<bool> EnqueueAsync(AckReceiptDto ack, CancellationToken ct = default)
    {
        if (ack == null || string.IsNullOrWhiteSpace(ack.MessageId)) return false;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var working = _entries.Where(e => !SameKey(e.Ack, ack)).ToList();
            working.Add(new Entry { Ack = ack });
            return TryCommit(working);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Offers every pending ack to <paramref name="send"/> in enqueue order; an ack stays when
    /// send returns false or throws. Sent entries are removed in one write.
    /// </summary>
    public async Task FlushAsync(Func<AckReceiptDto, CancellationToken, Task<bool>> send, CancellationToken ct)
    {
        List<Entry> snapshot;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try { snapshot = _entries.ToList(); }
        finally { _lock.Release(); }

        var done = new HashSet<Entry>();
        foreach (var entry in snapshot)
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                if (await send(entry.Ack, ct).ConfigureAwait(false)) done.Add(entry);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log?.Invoke($"[NotificationAckOutbox] Sending ack {entry.Ack.MessageId} failed: {ex.Message}");
            }
        }
        if (done.Count == 0) return;

        await _lock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { TryCommit(_entries.Where(e => !done.Contains(e)).ToList()); }
        finally { _lock.Release(); }
    }

    private static bool SameKey(AckReceiptDto a, AckReceiptDto b) =>
        a.Status == b.Status && string.Equals(a.MessageId, b.MessageId, StringComparison.OrdinalIgnoreCase);

    private bool TryCommit(List<Entry> working)
    {
        try
        {
            AtomicFile.WriteAllBytes(_filePath, JsonSerializer.SerializeToUtf8Bytes(working));
            _entries = working;
            return true;
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[NotificationAckOutbox] Failed to save outbox: {ex.Message}");
            return false;
        }
    }
}
