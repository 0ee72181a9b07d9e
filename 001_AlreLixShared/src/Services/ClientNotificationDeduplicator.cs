/*
 * Records the first-seen time of each notification id so that every id is accepted only once. When
 * the map grows past capacity, a thread-pool cleanup drops entries older than the retention
 * period. If the map is still over capacity, the cleanup then removes the oldest entries down to
 * half capacity. A try-lock lets one cleanup run, and concurrent ones simply skip.
 */
using System.Collections.Concurrent;

namespace AlreLix.Shared.Services;

public class ClientNotificationDeduplicator
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _processedMessageIds = new();
    private readonly object _cleanupLock = new();
    private readonly int _maxCapacity;
    private readonly TimeSpan _retentionPeriod;

    public ClientNotificationDeduplicator(int maxCapacity = 1000, TimeSpan? retentionPeriod = null)
    {
        _maxCapacity = maxCapacity;
        _retentionPeriod = retentionPeriod ?? TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Returns true only for the first call with a given id; blank ids and repeats return false.
    /// </summary>
    public bool TryProcess(string notificationId)
    {
        if (string.IsNullOrWhiteSpace(notificationId))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;

        // TryAdd is atomic! Returns true if it is newly added, returns false if it already exists.
        if (!_processedMessageIds.TryAdd(notificationId, now))
        {
            return false;
        }

        // Asynchronous/deferred cleanup (triggered when exceeding capacity)
        if (_processedMessageIds.Count > _maxCapacity)
        {
            // Cleanup runs off the calling thread so TryProcess is not delayed; several queued
            // runs may overlap, and the try-lock lets only one proceed.
            ThreadPool.QueueUserWorkItem(_ => CleanupStaleEntries());
        }

        return true;
    }

    public bool IsProcessed(string notificationId)
    {
        return !string.IsNullOrWhiteSpace(notificationId) && _processedMessageIds.ContainsKey(notificationId);
    }

    public int Count => _processedMessageIds.Count;

    public void Clear()
    {
        _processedMessageIds.Clear();
    }

    private void CleanupStaleEntries()
    {
        if (!Monitor.TryEnter(_cleanupLock))
        {
            return;
        }

        try
        {
            var cutoff = DateTimeOffset.UtcNow.Subtract(_retentionPeriod);

            // 1. Clean up outdated (stale) entries
            foreach (var kvp in _processedMessageIds)
            {
                if (kvp.Value < cutoff)
                {
                    _processedMessageIds.TryRemove(kvp.Key, out _);
                }
            }

            // 2. If still exceeding capacity, remove the oldest entries until half the capacity remains
            if (_processedMessageIds.Count > _maxCapacity)
            {
                // Example: with capacity 1000 and 1200 entries left, 1200 - 500 = 700 of the
                // oldest are removed, leaving 500.
                var targetRemoveCount = _processedMessageIds.Count - (_maxCapacity / 2);
                var sortedKeys = _processedMessageIds
                    .OrderBy(kvp => kvp.Value)
                    .Take(targetRemoveCount)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var key in sortedKeys)
                {
                    _processedMessageIds.TryRemove(key, out _);
                }
            }
        }
        catch
        {
            // Do not crash on cleanup failure
        }
        finally
        {
            Monitor.Exit(_cleanupLock);
        }
    }
}
