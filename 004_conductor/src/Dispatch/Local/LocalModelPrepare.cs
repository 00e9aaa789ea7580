namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>A dispatch turn's claim on a local model: the model it holds or runs and a
/// label for the turn.</summary>
/// <param name="Model">The model key the turn will load/run.</param>
/// <param name="Turn">Human-readable label naming the dispatch turn holding/running it.</param>
public sealed record LocalModelInUse(string Model, string Turn);

/// <summary>One dispatch turn asking to have its model resident + quiescent.
/// <see cref="InUse"/> reads the active-model set at each check, so a caller may pass
/// either a live reader or a fixed snapshot. <paramref name="Reservation"/> is this
/// dispatch's per-turn reservation, OR null when there is no turn to reserve.</summary>
/// <param name="ModelKey">The model key the turn will load and run.</param>
/// <param name="ContextLength">The profile's contextLength; null when unset — nothing to
/// (re)load with.</param>
/// <param name="InUse">Reads the active-model set at each check.</param>
/// <param name="Reservation">This dispatch's own per-turn reservation, or null when the
/// caller has no turn to reserve.</param>
public sealed record LocalModelPrepareRequest(
    string ModelKey,
    long? ContextLength,
    Func<IReadOnlyList<LocalModelInUse>> InUse,
    LocalModelReservation? Reservation = null)
{
    /// <summary>Builds a request over a fixed snapshot of the active-model set, with no
    /// reservation.</summary>
    public LocalModelPrepareRequest(string modelKey, long? contextLength, IReadOnlyList<LocalModelInUse> inUse)
        : this(modelKey, contextLength, () => inUse, null)
    {
    }
}
