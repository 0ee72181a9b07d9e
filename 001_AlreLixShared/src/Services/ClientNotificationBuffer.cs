/*
 * Delivers notifications to a client through caller-supplied callbacks and queues those that
 * cannot be sent, so they can be replayed in arrival order later. DeliverOrBufferAsync and
 * FlushAsync hold the same one-slot semaphore, so only one of them runs at a time, while Enqueue
 * and Clear bypass it. A new notification goes behind any existing backlog instead of jumping
 * ahead. Flushing drops expired items and stops at the first disconnect or failed send.
 */
using System.Collections.Concurrent;
using AlreLix.Shared.Models;

namespace AlreLix.Shared.Services;

public class ClientNotificationBuffer
{
    private readonly ConcurrentQueue<NotificationDto> _pendingQueue = new();
    /// <summary>
    /// One slot, so a delivery and a flush never send at the same time and cannot reorder the queue
    /// between them.
    /// </summary>
    private readonly SemaphoreSlim _flushLock = new(1, 1);

    public int PendingCount => _pendingQueue.Count;

    public IReadOnlyCollection<NotificationDto> GetPendingSnapshot()
    {
        // Copies the queue as it is now; later enqueues or flushes don't change the returned
        // array.
        return _pendingQueue.ToArray();
    }

    public void Enqueue(NotificationDto notification)
    {
        if (notification == null)
        {
            return;
        }

        _pendingQueue.Enqueue(notification);
    }

    public void Clear()
    {
        while (_pendingQueue.TryDequeue(out _))
        {
        }
    }

    /// <summary>
    /// Returns true only when this notification was sent during this call; false means it was
    /// queued or was null. Example: waitAttempts 3 with a 500 ms delay retries for up to about 1.5
    /// s.
    /// </summary>
    public async Task<bool> DeliverOrBufferAsync(
        NotificationDto notification,
        Func<bool> isClientConnected,
        Func<NotificationDto, Task<bool>> sendToClientAsync,
        int waitAttempts = 0,
        int delayMsBetweenAttempts = 500)
    {
        if (notification == null)
        {
            return false;
        }

        await _flushLock.WaitAsync();
        try
        {
            // With a backlog, the item is appended behind it to keep order and flushed if
            // connected; the result is false even if that flush delivers it.
            if (!_pendingQueue.IsEmpty)
            {
                _pendingQueue.Enqueue(notification);
                var now = DateTimeOffset.UtcNow;
                if (isClientConnected())
                {
                    await FlushInternalUnderLockAsync(isClientConnected, sendToClientAsync, now);
                }
                return false;
            }

            if (isClientConnected())
            {
                var sent = false;
                try
                {
                    sent = await sendToClientAsync(notification);
                }
                catch
                {
                    // A throwing callback counts as a failed send, so the notification falls
                    // through to the retries or the queue.
                    sent = false;
                }

                if (sent)
                {
                    return true;
                }
            }

            for (var attempt = 0; attempt < waitAttempts; attempt++)
            {
                if (delayMsBetweenAttempts > 0)
                {
                    await Task.Delay(delayMsBetweenAttempts);
                }

                if (!isClientConnected())
                {
                    continue;
                }

                var sent = false;
                try
                {
                    sent = await sendToClientAsync(notification);
                }
                catch
                {
                    sent = false;
                }

                if (sent)
                {
                    return true;
                }
            }

            // Every try failed, so the notification waits in the queue for a later FlushAsync.
            _pendingQueue.Enqueue(notification);
            return false;
        }
        finally
        {
            _flushLock.Release();
        }
    }

    public async Task<int> FlushAsync(
        Func<bool> isClientConnected,
        Func<NotificationDto, Task<bool>> sendToClientAsync,
        DateTimeOffset? currentUtc = null)
    {
        var now = currentUtc ?? DateTimeOffset.UtcNow;
        await _flushLock.WaitAsync();
        try
        {
            return await FlushInternalUnderLockAsync(isClientConnected, sendToClientAsync, now);
        }
        finally
        {
            _flushLock.Release();
        }
    }

    private async Task<int> FlushInternalUnderLockAsync(
        Func<bool> isClientConnected,
        Func<NotificationDto, Task<bool>> sendToClientAsync,
        DateTimeOffset now)
    {
        var flushed = 0;
        // Items are peeked before sending and dequeued only after success, so a failed or
        // disconnected attempt leaves the item at the head.
        while (_pendingQueue.TryPeek(out var notification))
        {
            // Expired items are dropped without sending and are not counted; items with no
            // ExpiresAt never expire here.
            if (notification.ExpiresAt.HasValue && notification.ExpiresAt.Value <= now)
            {
                _pendingQueue.TryDequeue(out _);
                continue;
            }

            if (!isClientConnected())
            {
                break;
            }

            bool sent;
            try
            {
                sent = await sendToClientAsync(notification);
            }
            catch
            {
                sent = false;
            }

            if (!sent)
            {
                break;
            }

            _pendingQueue.TryDequeue(out _);
            flushed++;
        }

        return flushed;
    }
}
