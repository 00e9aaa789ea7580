namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One filtered, paginated slice of the build-job listing plus the total
/// number of jobs the same filter matches — what a page-based list UI needs
/// to render navigation without a second request.
/// </summary>
public sealed record BuildJobPage(
    IReadOnlyList<BuildJobRecord> Jobs,
    int Total);
