using System.Text.Json;
using System.Text;
using AlreLix.Shared.Models;

namespace AlreLix.Service.Services;

/// <summary>
/// Crash-safe local notification spool.
///
/// The Service is the SINGLE owner of the pending notification queue. Notifications are
/// enqueued BEFORE transport-specific publication, so that a SignalR reconnect, a Client IPC
/// restart, or even a notification expiration cannot lose them - the queue is purged only on
/// Ack, Expire or explicit teacher revoke.
///
/// Backed by a JSON file under <c>%PROGRAMDATA%\AlreLix\notification_spool.json</c> (shared
/// across SYSTEM context and any logged-on interactive session). Atomically written via
/// tmp + rename so a half-written file cannot corrupt the queue.
/// </summary>
public sealed class LocalNotificationSpool
{
    private readonly string _filePath;
    private readonly Action<string>? _log;
    /// <summary>
    /// A SemaphoreSlim is used so async members can await it. It is not reentrant, so
    /// PersistSnapshotUnderLock must never acquire it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly List<NotificationDto> _pendingNotifications = new();

    /// <summary>Hard safety ceiling. Realistic teacher daily volume is well under this number.</summary>
    private const int HardCap = 10_000;

    /// <summary>Absolute path to the persisted spool file. Useful for diagnostics and tests.</summary>
    public string FilePath => _filePath;

    public LocalNotificationSpool(string? filePath = null, Action<string>? log = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AlreLix",
            "notification_spool.json");
        _log = log;
        // Synchronous load without the lock, since the instance is not yet shared.
        LoadFromDisk();
    }

    /// <summary>Number of pending notifications currently held. Intended for tests and diagnostics.</summary>
    public int Count
    {
        get
        {
            _lock.Wait();
            try { return _pendingNotifications.Count; }
            finally { _lock.Release(); }
        }
    }

    /// <summary>True if a notification with the given id is currently pending.</summary>
    public bool Contains(string? notificationId)
    {
        if (string.IsNullOrWhiteSpace(notificationId)) return false;
        _lock.Wait();
        // Ids compare case-insensitively throughout, so "ABC" and "abc" are the same notification.
        try { return _pendingNotifications.Any(n => string.Equals(n.Id, notificationId, StringComparison.OrdinalIgnoreCase)); }
        finally { _lock.Release(); }
    }

    /// <summary>Snapshot of currently pending, non-expired notifications.</summary>
    public IReadOnlyList<NotificationDto> GetPending(DateTimeOffset? now = null)
    {
        var currentUtc = now ?? DateTimeOffset.UtcNow;
        _lock.Wait();
        try
        {
            // Expired entries are hidden here but stay in memory until PurgeExpiredAsync or the
            // cap path removes them. A new list is returned, so callers may keep it.
            return _pendingNotifications
                .Where(n => !n.ExpiresAt.HasValue || n.ExpiresAt.Value > currentUtc)
                .ToList();
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Adds or replaces a notification. Returns true if the in-memory + disk state now contains
    /// the notification, false if persistence failed (the in-memory mutation is rolled back).
    /// </summary>
    public async Task<bool> EnqueueAsync(NotificationDto? notification, CancellationToken ct = default)
    {
        if (notification == null || string.IsNullOrWhiteSpace(notification.Id)) return false;

        var now = DateTimeOffset.UtcNow;
        // An ExpiresAt equal to now already counts as expired, matching the > test in GetPending.
        if (notification.ExpiresAt.HasValue && notification.ExpiresAt.Value <= now)
        {
            _log?.Invoke($"[LocalNotificationSpool] Rejected expired notification {notification.Id} (ExpiresAt={notification.ExpiresAt:u}).");
            return false;
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reject duplicates silently - the spool is idempotent.
            if (_pendingNotifications.Any(n => string.Equals(n.Id, notification.Id, StringComparison.OrdinalIgnoreCase)))
            {
                // Returns true without replacing the stored entry, so the first enqueued copy
                // stays.
                return true;
            }

            // Hard cap defends against a misbehaving teacher key or fuzz attempt.
            // Drop expired entries first so a legitimate sender is not blocked by stale ones.
            var working = new List<NotificationDto>(_pendingNotifications);
            // Expired entries are dropped only when the queue is full, and that drop is committed
            // with this write. Example: 10,000 entries with 3 expired leaves 9,997, then 9,998
            // after the add.
            if (working.Count >= HardCap)
            {
                working.RemoveAll(n => n.ExpiresAt.HasValue && n.ExpiresAt.Value <= now);
                if (working.Count >= HardCap)
                {
                    _log?.Invoke($"[LocalNotificationSpool] Spool capacity ({HardCap}) exceeded. Rejecting notification {notification.Id}.");
                    return false;
                }
            }

            working.Add(notification);
            // On failure, working is discarded and memory still matches the file.
            if (!PersistSnapshotUnderLock(working)) return false;

            // Persist succeeded - commit in-memory mutation AFTER disk write so a failed disk
            // write does not leave the in-memory queue silently ahead of the durable file.
            _pendingNotifications.Clear();
            _pendingNotifications.AddRange(working);
            return true;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Removes a notification (Ack / Expired / Revoked). Returns true on success (including if
    /// the id was already absent - the goal is "no notification with this id is pending").
    /// </summary>
    public async Task<bool> RemoveAsync(string? notificationId, CancellationToken ct = default)
    {
        // A blank id returns false, while a well-formed but absent id returns true.
        if (string.IsNullOrWhiteSpace(notificationId)) return false;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_pendingNotifications.Any(n => string.Equals(n.Id, notificationId, StringComparison.OrdinalIgnoreCase)))
            {
                // Already absent - idempotent success.
                return true;
            }

            var working = _pendingNotifications
                .Where(n => !string.Equals(n.Id, notificationId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (!PersistSnapshotUnderLock(working)) return false;

            _pendingNotifications.Clear();
            _pendingNotifications.AddRange(working);
            return true;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Drops expired entries and persists the cleaned queue. Useful for a periodic
    /// "garbage-collect and trim the file" pass even when no incoming event triggers cleanup.
    /// </summary>
    public async Task<int> PurgeExpiredAsync(DateTimeOffset? now = null, CancellationToken ct = default)
    {
        var currentUtc = now ?? DateTimeOffset.UtcNow;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = _pendingNotifications.Count(n => n.ExpiresAt.HasValue && n.ExpiresAt.Value <= currentUtc);
            if (before == 0) return 0;

            var working = _pendingNotifications
                .Where(n => !n.ExpiresAt.HasValue || n.ExpiresAt.Value > currentUtc)
                .ToList();
            // Also returns 0 when the write fails, so 0 does not prove nothing expired.
            if (!PersistSnapshotUnderLock(working)) return 0;

            _pendingNotifications.Clear();
            _pendingNotifications.AddRange(working);
            return before;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Drops every pending notification (operator force-purge / full reset).</summary>
    public async Task<bool> ClearAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Already empty: the file is not rewritten.
            if (_pendingNotifications.Count == 0) return true;
            var empty = new List<NotificationDto>();
            if (!PersistSnapshotUnderLock(empty)) return false;
            _pendingNotifications.Clear();
            return true;
        }
        finally { _lock.Release(); }
    }

    private void LoadFromDisk()
    {
        // A missing file means an empty queue. No file is created until the first successful
        // mutation.
        if (!File.Exists(_filePath)) return;
        try
        {
            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                // An empty file is treated as an empty queue, not as corruption.
                _pendingNotifications.Clear();
                return;
            }
            var loaded = JsonSerializer.Deserialize<List<NotificationDto>>(json);
            if (loaded != null)
            {
                _pendingNotifications.Clear();
                var now = DateTimeOffset.UtcNow;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var n in loaded)
                {
                    // Entries with blank ids, expired entries and duplicate ids are dropped, and
                    // the first copy of an id wins. The trimmed queue reaches disk only at the
                    // next successful mutation.
                    if (n == null || string.IsNullOrWhiteSpace(n.Id)) continue;
                    if (n.ExpiresAt.HasValue && n.ExpiresAt.Value <= now)
                    {
                        _log?.Invoke($"[LocalNotificationSpool] Dropping expired notification {n.Id} during restore.");
                        continue;
                    }
                    if (seen.Add(n.Id)) _pendingNotifications.Add(n);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception here, including a read failure, quarantines the file. If the move
            // fails, the same file is retried on the next start.
            _log?.Invoke($"[LocalNotificationSpool] Corrupt spool file '{_filePath}': {ex.Message}. Quarantining and starting fresh.");
            try
            {
                var dir = Path.GetDirectoryName(_filePath) ?? "";
                var name = Path.GetFileNameWithoutExtension(_filePath);
                // The name uses Unix seconds, so two quarantines within one second overwrite each
                // other.
                var quarantine = Path.Combine(dir, $"{name}.corrupt.{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.json");
                File.Move(_filePath, quarantine, overwrite: true);
            }
            catch { /* best-effort */ }
            _pendingNotifications.Clear();
        }
    }

    /// <summary>
    /// Atomically persists <paramref name="snapshot"/>. Returns false on any I/O failure - the
    /// caller is expected to roll back its in-memory mutation rather than leaving memory and disk
    /// diverged.
    /// </summary>
    private bool PersistSnapshotUnderLock(List<NotificationDto> snapshot)
    {
        string? tmp = null;
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // A unique temp name keeps concurrent or leftover temp files from colliding.
            tmp = _filePath + $".tmp.{Guid.NewGuid():N}";
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });

            // WriteThrough plus Flush(true) gets the bytes to disk before the rename. Otherwise a
            // power loss after the rename could leave a truncated file.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                sw.Write(json);
                sw.Flush();
                fs.Flush(flushToDisk: true);
            }
            // Readers see either the whole old file or the whole new one.
            File.Move(tmp, _filePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[LocalNotificationSpool] Failed to save spool to disk: {ex.Message}");
            // The target file has not been replaced at this point, so only the temp file needs
            // removing.
            if (tmp != null && File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch { /* ignore */ }
            }
            return false;
        }
    }
}
