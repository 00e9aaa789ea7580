/*
 * Keeps a lock-guarded list of notice callbacks and a signal that completes when the first
 * callback registers. Listen adds a callback and completes the signal. Disposing the returned
 * subscription removes it, and removing the last one installs a fresh signal so
 * WaitForListenerAsync waits again. Publish copies the list under the lock and calls each callback
 * outside it.
 */
namespace PriroTec.Conductor.Pending;

/// <summary>Bekleyenler bildirimleri icin abone merkezi; tepsi dinleyicileri burada kaydolur ve <see cref="PendingNotice"/> alir.</summary>
public sealed class PendingNoticeHub
{
    private readonly object gate = new();
    private readonly List<Action<PendingNotice>> listeners = [];
    /// <summary>
    /// Remove swaps this field, so every read happens under gate.
    /// </summary>
    private TaskCompletionSource firstListener = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool HasListener
    {
        get
        {
            lock (gate)
            {
                return listeners.Count > 0;
            }
        }
    }

    /// <summary>Dinleyici ekler; donen nesne dispose edilince abonelik kalkar.</summary>
    public IDisposable Listen(Action<PendingNotice> listener)
    {
        lock (gate)
        {
            listeners.Add(listener);
            firstListener.TrySetResult();
        }
        return new Subscription(this, listener);
    }

    /// <summary>Bir dinleyici kaydolana kadar bekler.</summary>
    public Task WaitForListenerAsync(CancellationToken ct)
    {
        // If the signal is already completed, the returned task finishes at once.
        lock (gate)
            return firstListener.Task.WaitAsync(ct);
    }

    /// <summary>Bildirimi o anki tum abonelere iletir.</summary>
    public void Publish(PendingNotice notice)
    {
        Action<PendingNotice>[] snapshot;
        // The copy lets callbacks subscribe or unsubscribe during delivery, and the lock is
        // released while they run.
        lock (gate)
            snapshot = listeners.ToArray();
        foreach (var listener in snapshot)
            listener(notice);
    }

    private void Remove(Action<PendingNotice> listener)
    {
        lock (gate)
        {
            // Only one matching entry is removed, so a callback added twice needs two disposals.
            listeners.Remove(listener);
            // Son dinleyici gidince bekleme yeniden kurulur.
            if (listeners.Count == 0 && firstListener.Task.IsCompleted)
                firstListener = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private sealed class Subscription(PendingNoticeHub hub, Action<PendingNotice> listener) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // A second Dispose call finds the flag already set and does nothing.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                hub.Remove(listener);
        }
    }
}
