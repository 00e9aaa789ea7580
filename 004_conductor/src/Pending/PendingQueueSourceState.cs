namespace PriroTec.Conductor.Pending;

/// <summary>
/// Outcome of reading one KB waiting collection.
/// </summary>
public sealed record PendingQueueSourceState(
    string Kind,
    bool Read,
    int Count,
    int? Total,
    PendingQueueSourceFailure? Failure = null);

/// <summary>
/// One source read failure. Empty-vs-failed is represented here and in
/// <see cref="PendingQueueSourceState.Read"/>.
/// </summary>
public sealed record PendingQueueSourceFailure(string Code, string Message);

/// <summary>
/// KB-wide summary of waiting items. Summary-only: counts and the oldest
/// waiting time, no item content.
/// </summary>
public sealed record PendingQueueSourceKbSummary(
    int Total,
    int Read,
    DateTimeOffset? OldestWaitingSince,
    int LegacyGapPhaseCount);
