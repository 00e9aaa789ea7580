namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// <c>tool update --global</c> arac klasorunu silip yeniden acar. Kullanimlar turnikeden gecerek
/// sayilir; guncelleme turnikeyi tutar ve suren tum kullanimlar bitene kadar bekler.
/// </summary>
public sealed class ProfileSyncToolLock
{
    private readonly SemaphoreSlim turnstile = new(1, 1);
    private readonly object sync = new();
    private int users;
    private TaskCompletionSource? drained;

    /// <summary>Kullanim baslangici: turnike edinilir, kullanici sayilir, turnike hemen birakilir.</summary>
    public async Task<IDisposable> EnterUseAsync(CancellationToken cancellationToken)
    {
        await turnstile.WaitAsync(cancellationToken);
        lock (sync) { users++; }
        turnstile.Release();
        return new Releaser(ExitUse);
    }

    /// <summary>
    /// Guncelleme: turnike edinilir ve tum kullanicilarin bitmesi beklenir; turnike
    /// donen nesne birakilana kadar tutulur.
    /// </summary>
    public async Task<IDisposable> EnterUpdateAsync(CancellationToken cancellationToken)
    {
        await turnstile.WaitAsync(cancellationToken);
        try
        {
            Task drainedTask;
            lock (sync)
            {
                if (users == 0)
                {
                    drainedTask = Task.CompletedTask;
                }
                else
                {
                    drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    drainedTask = drained.Task;
                }
            }

            await drainedTask.WaitAsync(cancellationToken);
        }
        catch
        {
            lock (sync) { drained = null; }
            turnstile.Release();
            throw;
        }

        return new Releaser(() => turnstile.Release());
    }

    private void ExitUse()
    {
        lock (sync)
        {
            if (--users != 0)
            {
                return;
            }

            drained?.TrySetResult();
            drained = null;
        }
    }

    private sealed class Releaser : IDisposable
    {
        private readonly Action release;
        private int released;

        public Releaser(Action release)
        {
            this.release = release;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
            {
                release();
            }
        }
    }
}
