/*
 * Stops device commands from running twice by recording each command id as in-flight, then as
 * completed with its result, optionally persisted to a JSON ledger file. A claim counts only if
 * the ledger save succeeds; otherwise it is rolled back and StorageError is returned. The ledger
 * is loaded once at construction, keeping only records inside the sliding window. A blank or
 * unreadable file marks the instance corrupted, so every claim fails until Clear. Every save
 * rewrites the whole ledger.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AlreLix.Shared.Models;

namespace AlreLix.Shared.Services;

public class DeviceCommandDeduplicator
{
    private readonly ConcurrentDictionary<string, CommandExecutionRecord> _records = new();
    private readonly TimeSpan _slidingWindow;
    private readonly int _maxCapacity;
    private readonly string? _ledgerFilePath;
    /// <summary>
    /// Set when the ledger could not be read; volatile so claims on any thread see it and refuse
    /// with StorageError.
    /// </summary>
    private volatile bool _isCorrupted = false;
    private readonly object _fileLock = new();

    public int Count => _records.Count;
    public string? LedgerFilePath => _ledgerFilePath;
    public bool IsCorrupted => _isCorrupted;

    public DeviceCommandDeduplicator(TimeSpan? slidingWindow = null, int maxCapacity = 1000, string? ledgerFilePath = null)
    {
        _slidingWindow = slidingWindow ?? TimeSpan.FromHours(1);
        _maxCapacity = maxCapacity;
        _ledgerFilePath = ledgerFilePath;
        LoadLedgerFromDisk();
    }


    /// <summary>
    /// Returns Claimed for a new id, InFlight if the id is claimed but not completed, and
    /// AlreadyCompleted once a result is recorded; blank ids, a corrupted ledger or a failed save
    /// give StorageError.
    /// </summary>
    public CommandClaimResult TryDurablyClaim(string commandId, DateTimeOffset? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(commandId)) return CommandClaimResult.StorageError;
        if (_isCorrupted) return CommandClaimResult.StorageError;

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        
        PruneIfNeeded(now);

        if (_records.TryGetValue(commandId, out var existingRecord))
        {
            return existingRecord.IsCompleted 
                ? CommandClaimResult.AlreadyCompleted 
                : CommandClaimResult.InFlight;
        }

        var record = new CommandExecutionRecord { IsCompleted = false, Timestamp = now };
        // TryAdd covers a concurrent claim of the same id made after the lookup above; the loser
        // reports the winner's state.
        if (!_records.TryAdd(commandId, record))
        {
            return _records.TryGetValue(commandId, out var existing) && existing.IsCompleted 
                ? CommandClaimResult.AlreadyCompleted 
                : CommandClaimResult.InFlight;
        }

        try
        {
            SaveLedgerToDisk();
            return CommandClaimResult.Claimed;
        }
        catch
        {
            // The in-memory claim is undone so that no record exists that was never persisted, and
            // a retry can claim the id again.
            _records.TryRemove(commandId, out _);
            return CommandClaimResult.StorageError;
        }
    }

    public bool TryBeginExecution(string commandId, DateTimeOffset? nowUtc = null)
    {
        return TryDurablyClaim(commandId, nowUtc) == CommandClaimResult.Claimed;
    }

    /// <summary>
    /// Marks the record completed, creating one if the id was never claimed, and refreshes its
    /// timestamp so the window counts from completion; save failures are ignored, so the result may
    /// live only in memory.
    /// </summary>
    public void CompleteExecution(string commandId, DeviceCommandResultDto result, DateTimeOffset? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(commandId))
        {
            return;
        }

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        if (_records.TryGetValue(commandId, out var record))
        {
            record.IsCompleted = true;
            record.Timestamp = now;
            record.Result = result;
        }
        else
        {
            _records[commandId] = new CommandExecutionRecord
            {
                IsCompleted = true,
                Timestamp = now,
                Result = result
            };
        }

        try
        {
            SaveLedgerToDisk();
        }
        catch
        {
        }
    }

    public bool TryGetCachedResult(string commandId, out DeviceCommandResultDto? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(commandId))
        {
            return false;
        }

        if (_records.TryGetValue(commandId, out var record) && record.IsCompleted && record.Result != null)
        {
            result = record.Result;
            return true;
        }

        return false;
    }

    public void Clear()
    {
        _records.Clear();
        // Clearing also lifts the corrupted flag and overwrites the ledger file with an empty set,
        // so claims work again.
        _isCorrupted = false;
        try
        {
            SaveLedgerToDisk();
        }
        catch
        {
        }
    }

    private void PruneIfNeeded(DateTimeOffset now)
    {
        var requiresSave = false;
        var cutoff = now.Subtract(_slidingWindow);

        // Scanning starts only above capacity and removes only records older than the window, so
        // the count can stay above capacity. Example: with a one-hour window, capacity 1000 and
        // 1001 records all from the last hour, nothing is removed.
        if (_records.Count > _maxCapacity)
        {
            foreach (var pair in _records)
            {
                if (pair.Value.Timestamp < cutoff)
                {
                    if (_records.TryRemove(pair.Key, out _))
                    {
                        requiresSave = true;
                    }
                }
            }
        }

        if (requiresSave)
        {
            try
            {
                SaveLedgerToDisk();
            }
            catch
            {
            }
        }
    }

    private void LoadLedgerFromDisk()
    {
        if (string.IsNullOrWhiteSpace(_ledgerFilePath))
        {
            return;
        }

        try
        {
            lock (_fileLock)
            {
                if (!File.Exists(_ledgerFilePath))
                {
                    return;
                }

                var json = File.ReadAllText(_ledgerFilePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    _isCorrupted = true;
                    return;
                }

                var ledger = JsonSerializer.Deserialize<Dictionary<string, CommandExecutionRecord>>(json);
                if (ledger != null)
                {
                    var now = DateTimeOffset.UtcNow;
                    var cutoff = now.Subtract(_slidingWindow);
                    foreach (var pair in ledger)
                    {
                        var commandId = pair.Key;
                        var record = pair.Value;
                        // Older records are dropped on load; newer ones keep their state, so an
                        // unfinished claim from before a restart still reports InFlight.
                        if (record.Timestamp >= cutoff)
                        {
                            _records[commandId] = record;
                        }
                    }
                }
                else
                {
                    _isCorrupted = true;
                }
            }
        }
        catch
        {
            _isCorrupted = true;
        }
    }

    private void SaveLedgerToDisk()
    {
        if (string.IsNullOrWhiteSpace(_ledgerFilePath))
        {
            return;
        }

        lock (_fileLock)
        {
            var dir = Path.GetDirectoryName(_ledgerFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(_records.ToDictionary(k => k.Key, v => v.Value), new JsonSerializerOptions { WriteIndented = true });
            // The full JSON goes to a uniquely named temporary file first and is then moved over
            // the ledger, so the ledger is replaced in one step rather than rewritten in place.
            var tempPath = _ledgerFilePath + $".{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _ledgerFilePath, true);
        }
    }

    public class CommandExecutionRecord
    {
        public bool IsCompleted { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public DeviceCommandResultDto? Result { get; set; }
    }
}
