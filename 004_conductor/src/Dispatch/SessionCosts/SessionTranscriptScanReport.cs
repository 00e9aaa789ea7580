namespace PriroTec.Conductor.Dispatch.SessionCosts;

public sealed record SessionTranscriptScanReport(
    int Files,
    int Parsed,
    int Unchanged,
    int Failed,
    int Enqueued,
    int ParsedLines)
{
    // Propagated readiness. Default empty: a report no scan declared on
    // claims no coverage, and a caller that reads absence as readiness
    // reads the right answer without inventing a source verdict.
    public IReadOnlyList<SessionTranscriptSourceScan> Sources { get; init; } =
        Array.Empty<SessionTranscriptSourceScan>();
}
