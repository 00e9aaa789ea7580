using System.Collections.Generic;
using System.Linq;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// Conductor-side account of which local models are loaded by conductor-routed
/// work and not yet explicitly released. A streaming response holds its model
/// until the exchange completes, and a probe-dispatched review holds the
/// off-pool model for its whole review turn. Not authoritative — LM Studio is;
/// this only makes the scheduled conductor's idle read say why a model is warm.
/// </summary>
public sealed class LocalModelReservations
{
    private readonly object gate = new();
    private readonly List<LocalModelReservation> held = [];

    public LocalModelReservation Open(string turn) => new(this, turn);

    public IReadOnlyList<LocalModelInUse> InUseExcept(LocalModelReservation self)
    {
        lock (gate)
            return
            [
                .. held
                    .Where(r => !ReferenceEquals(r, self))
                    .Select(r => new LocalModelInUse(r.Model, r.Turn)),
            ];
    }

    // A chat turn knows its model before the first byte; a dispatched turn's
    // model is resolved part-way through (after the reviewer transcript
    // carries), so naming it later is part of holding it.
    internal void Hold(LocalModelReservation reservation, string model)
    {
        lock (gate)
        {
            if (reservation.Released)
                return;
            reservation.Model = model;
            if (!held.Contains(reservation))
                held.Add(reservation);
        }
    }

    internal void Release(LocalModelReservation reservation)
    {
        lock (gate)
        {
            reservation.Released = true;
            held.Remove(reservation);
        }
    }
}

/// <summary>One conductor-routed turn's claim on a local model. Dispose releases
/// it unconditionally — normal completion, failure, non-retry termination, and
/// disconnect all unwind through the single owning path. A reservation
/// may exist before its model is known; it holds nothing until <see cref="Hold"/>
/// names one.</summary>
public sealed class LocalModelReservation : IDisposable
{
    private readonly LocalModelReservations owner;

    internal LocalModelReservation(LocalModelReservations owner, string turn)
    {
        this.owner = owner;
        Turn = turn;
    }

    public string Turn { get; }
    public string? Model { get; internal set; }
    public bool Released { get; internal set; }

    public void Hold(string model) => owner.Hold(this, model);

    public void Dispose() => owner.Release(this);
}
