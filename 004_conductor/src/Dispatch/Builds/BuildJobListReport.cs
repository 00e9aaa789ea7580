namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Paged ledger listing result.</summary>
public sealed record BuildJobListReport(
    IReadOnlyList<BuildJobListItem> Jobs,
    int Total,
    int Offset,
    int Limit,
    int? NextOffset,
    BuildJobFilter Filter);
