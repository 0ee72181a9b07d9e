using System;
using System.Threading;

namespace AlreLix.Client.Services;

/// <summary>
/// Hands out one lease at a time: each Acquire starts a new generation and cancels the lease
/// before it, so only the latest operation keeps running.
/// </summary>
public sealed class LatestWinsOperationGate
{
    private readonly object _lock = new();
    private long _generation;
    private CancellationTokenSource? _currentCts;

    public long CurrentGeneration { get { lock (_lock) return _generation; } }

    public OperationLease Acquire()
    {
        lock (_lock)
        {
            _currentCts?.Cancel();
            _currentCts = new CancellationTokenSource();
            return new OperationLease(this, ++_generation, _currentCts);
        }
    }

    /// <summary>Cancels the current lease; its generation stays current until the next Acquire.</summary>
    public void CancelCurrent()
    {
        lock (_lock) _currentCts?.Cancel();
    }

    public bool IsCurrent(long generation)
    {
        lock (_lock) return generation == _generation;
    }

    /// <summary>
    /// The current lease's source is kept, so CancelCurrent still reaches work that outlives the
    /// lease (AudioTtsService's SAPI worker); the next Acquire cancels it.
    /// </summary>
    internal void Release(CancellationTokenSource cts)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_currentCts, cts)) return;
        }
        cts.Dispose();
    }
}

/// <summary>
/// One generation of a LatestWinsOperationGate. Dispose releases its token source unless it is still the current one.
/// </summary>
public sealed class OperationLease : IDisposable
{
    private readonly LatestWinsOperationGate _gate;
    private readonly CancellationTokenSource _cts;
    private int _disposed;

    internal OperationLease(LatestWinsOperationGate gate, long generation, CancellationTokenSource cts)
    {
        _gate = gate;
        _cts = cts;
        Generation = generation;
        Token = cts.Token;
    }

    public long Generation { get; }

    public CancellationToken Token { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _gate.Release(_cts);
    }
}
