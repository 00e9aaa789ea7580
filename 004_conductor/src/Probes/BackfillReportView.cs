namespace PriroTec.Conductor.Probes;

/// <summary>
/// The outcome of a legacy-ledger backfill: how many rows were imported,
/// skipped, refused for lacking a trace, or refused as a demotion.
/// </summary>
public sealed record BackfillReportView(
    int Imported, int Skipped, int RefusedTraceless, int RefusedDemotion, string Source);
