/*
 * Declares the review-case instrument that a runner calls in order: resolve the baseline SHA,
 * prepare a workspace for the case, run the case in it, then release it. The workspace that
 * PrepareAsync returns is what RunCaseAsync and ReleaseAsync take.
 */
namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>Review vakasi enstrumani: tabani pinler, vaka calisma alanini kurar, kosar ve birakir.</summary>
public interface IReviewCliProbeSuite
{
    /// <summary>
    /// The result is nullable, so a caller must deal with an unresolved baseline before handing a
    /// pinned SHA to PrepareAsync.
    /// </summary>
    Task<string?> ResolveBaselineShaAsync(ReviewCliProbeOptions options, string baselineRef, CancellationToken ct = default);

    Task<ReviewCliWorkspace> PrepareAsync(ReviewCliScenario scenario, ReviewCase reviewCase, string diffPath,
        string pinnedSha, ReviewCliProbeOptions options, CancellationToken ct = default);

    Task<ReviewCliRunResult> RunCaseAsync(string modelKey, ReviewCliScenario scenario, ReviewCase reviewCase, string task,
        ReviewCliWorkspace workspace, ReviewCliProbeOptions options, CancellationToken ct = default);

    Task ReleaseAsync(ReviewCliWorkspace workspace, ReviewCliProbeOptions options, CancellationToken ct = default);
}
