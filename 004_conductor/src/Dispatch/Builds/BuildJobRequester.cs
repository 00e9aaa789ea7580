namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One still-unopened request for a build's result, as the operator view's
/// per-job list reports it, with the requester's task and phase when known.
/// </summary>
public sealed record BuildJobRequester(
    string DispatchId,
    DateTimeOffset RequestedAt,
    int? TaskNumber = null,
    int? PhaseNumber = null)
{
    /// <summary>
    /// True when this request belongs to the given phase.
    /// </summary>
    public bool IsFrom(int taskNumber, int phaseNumber) =>
        TaskNumber == taskNumber && PhaseNumber == phaseNumber;
}
