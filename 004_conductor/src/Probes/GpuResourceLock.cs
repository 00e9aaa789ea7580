namespace PriroTec.Conductor.Probes;

/// <summary>Kilidin gövdesi — çakışma çizgisi burada okunur (LC4 §6).</summary>
/// <param name="Kind"><see cref="GpuLockHolderKinds"/>.</param>
/// <param name="Id">Maintain → hedef anahtarı; run → run kimliği.</param>
/// <param name="Detail">Çakışma çizgisinde gösterilir.</param>
public sealed record GpuLockHolder(
   string Kind,
   string Id,
   string Detail,
   DateTimeOffset AcquiredAt)
{
    /// <summary>Model-bazlı kilit satırını doldurur.</summary>
    public static GpuLockHolder Of(
       string kind,
       string id,
       string model,
       string subject,
       string subjectText,
       DateTimeOffset at)
    {
        return new GpuLockHolder(kind, id, model + " - " + subjectText, at)
           {
              Model = model,
              Subject = subject,
           };
    }

    /// <summary>Çakışmada hedefin kimliği.</summary>
    public string Model { get; init; } = default!;

    /// <summary><see cref="GpuLockSubjects"/>.</summary>
    public string Subject { get; init; } = default!;
}

public sealed record GpuLockStatus(bool Busy, GpuLockHolder? Holder, int Waiting);

public sealed class GpuResourceLock
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private volatile GpuLockHolder? holder;
    private int waiting;

    /// <summary>Kilit boştaysa, hedefi yaz ve al; doluysa hedefe dokunmadan false.</summary>
    public bool TryAcquire(GpuLockHolder by)
    {
        ArgumentNullException.ThrowIfNull(by);
        if (!gate.Wait(0))
        {
            return false;
        }

        holder = by;
        return true;
    }

    /// <summary>Kilit boştayken çağrı etkisizdir.</summary>
    public void Release()
    {
        if (gate.CurrentCount != 0)
        {
            return;
        }

        holder = null;
        gate.Release();
    }

    public void HandOff(Action handOff)
    {
        ArgumentNullException.ThrowIfNull(handOff);
        try
        {
            handOff();
        }
        catch
        {
            Release();
            throw;
        }
    }

    /// <summary>Kuyruk yalnız canlı bekleyenlerden oluşmalı.</summary>
    public IDisposable EnterWaiting()
        => new WaitTicket(this);

    public GpuLockStatus Snapshot()
        => new(
           gate.CurrentCount == 0,
           holder,
           Volatile.Read(in waiting));

    /// <summary>Dispose'u idempotent; naif uygulama iptal anı ile giriş anını yarıştırdığında sayacı kaçırır.</summary>
    private sealed class WaitTicket : IDisposable
    {
        private readonly GpuResourceLock owner;
        private int disposed;

        public WaitTicket(GpuResourceLock owner)
        {
            this.owner = owner;
            Interlocked.Increment(ref owner.waiting);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                Interlocked.Decrement(ref owner.waiting);
            }
        }
    }
}
