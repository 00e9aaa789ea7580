namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Detail view for one ledger build — base job plus the request rows.</summary>
public sealed record BuildJobDetailReport(
    BuildJobListItem Job,
    BuildResultView? Result,
    IReadOnlyList<BuildJobRequester> Requests,
    IReadOnlyList<BuildJobRequestRow> RequestRows);
