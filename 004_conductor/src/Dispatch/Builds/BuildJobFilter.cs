namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The operator build view's listing filter. Every criterion is optional; a
/// null one does not narrow the listing. <c>Since</c> is inclusive and
/// <c>Until</c> exclusive on the job's queue time.
/// </summary>
public sealed record BuildJobFilter(
    int? TaskNumber = null,
    int? PhaseNumber = null,
    BuildJobStatus? Status = null,
    BuildTreeKind? TreeKind = null,
    string? Project = null,
    string? Lane = null,
    DateTimeOffset? Since = null,
    DateTimeOffset? Until = null);
