using System;
using System.Collections.Concurrent;
using System.Linq;

namespace AlreLix.Service.Services;

/// <summary>
/// Thread-safe bounded tracker for notification IDs with a dual eviction strategy:
///   1. Time-based retention — entries older than RetentionPeriod are cleaned up.
///   2. Capacity-based eviction — when count exceeds MaxCapacity, the oldest
///      entries are evicted LRU-style based on insertion timestamp.
/// </summary>
public sealed class BoundedNotificationIdTracker
{
    /// <summary>
    /// Ids compare case-insensitively, so "ABC" and "abc" are one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _processedIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _cleanupLock = new();
    private readonly int _maxCapacity;
    private readonly TimeSpan _retentionPeriod;

    /// <summary>
    /// A non-positive capacity falls back to 10,000. Retention defaults to 7 days.
    /// </summary>
    public BoundedNotificationIdTracker(int maxCapacity = 10_000, TimeSpan? retentionPeriod = default)
    {
        _maxCapacity = maxCapacity > 0 ? maxCapacity : 10_000;
        _retentionPeriod = retentionPeriod ?? TimeSpan.FromDays(7);
    }

    /// <summary>
    /// Number of currently tracked notification IDs.
    /// </summary>
    public int Count => _processedIds.Count;

    /// <summary>
    /// Returns true if the given notification ID has been previously marked as seen.
    /// Thread-safe, lock-free on the fast path.
    /// </summary>
    public bool Contains(string id)
    {
        // Null or blank ids are never stored, so they always report unseen.
        if (string.IsNullOrWhiteSpace(id)) return false;
        return _processedIds.ContainsKey(id);
    }

    /// <summary>
    /// Mark a notification ID as seen. If the tracker exceeds capacity after
    /// adding the new entry, LRU eviction removes the oldest entries.
    /// Thread-safe, lock-free on the fast path; acquires a short lock only
    /// during capacity-triggered cleanup.
    /// </summary>
    public void Mark(string id, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        var timestamp = now ?? DateTimeOffset.UtcNow;
        // Re-marking an id refreshes its timestamp, so its age counts from the last mark.
        _processedIds[id] = timestamp;

        // Trigger cleanup when we exceed capacity.
        // Using a high-water mark (exceed) avoids locking on every mark.
        if (_processedIds.Count > _maxCapacity)
        {
            PerformCleanup(timestamp);
        }
    }

    /// <summary>
    /// Returns a snapshot of all tracked IDs.
    /// Intended for observability and diagnostics only.
    /// </summary>
    public IReadOnlyCollection<string> SnapshotIds()
    {
        return _processedIds.Keys.ToArray();
    }

    /// <summary>
    /// Double-checked locking cleanup: first removes time-expired entries,
    /// then evicts LRU entries if still over capacity.
    /// </summary>
    private void PerformCleanup(DateTimeOffset now)
    {
        lock (_cleanupLock)
        {
            // Re-check after acquiring lock — another thread may have cleaned up already.
            if (_processedIds.Count <= _maxCapacity) return;

            // Step 1: Time-based expiry — remove entries older than retention period.
            var threshold = now - _retentionPeriod;
            // ConcurrentDictionary allows removal while it is being enumerated. Concurrent marks
            // may or may not be seen in this pass.
            foreach (var kvp in _processedIds)
            {
                if (kvp.Value < threshold)
                {
                    _processedIds.TryRemove(kvp.Key, out _);
                }
            }

            // Step 2: LRU eviction if still over limit.
            if (_processedIds.Count > _maxCapacity)
            {
                // Evicts at least 10% of capacity, so cleanup does not run on every mark. Example:
                // capacity 10,000 and 10,001 entries after expiry gives excess 1, raised to 1,000,
                // leaving 9,001.
                var excess = Math.Max(
                    _processedIds.Count - _maxCapacity,
                    Math.Max(1, (int)(_maxCapacity * 0.1)));
                var toEvict = Math.Min(excess, _processedIds.Count);
                // Sorts the whole dictionary by timestamp, so each eviction pass costs O(n log n).
                var candidates = _processedIds
                    .OrderBy(kvp => kvp.Value)
                    .Take(toEvict)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var key in candidates)
                {
                    _processedIds.TryRemove(key, out _);
                }
            }
        }
    }
}
