namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The SINGLE decision of which (role, work type) launches a work item's
/// phase, shared by <see cref="WorkLaunch"/> (process identity and cap) and
/// <see cref="DispatchExecutor"/> (prompt composition and handoff
/// verification) so the two can never disagree about whose profile runs.
///
/// A work item awaiting review is the one case that differs from its phase
/// row: the stored phase stays as it was while the review is pending, so
/// phase-derived identity would run the phase's own model as the reviewer.
/// When that state is active it belongs to the GOVERNANCE agent and reads as
/// <c>governance/review</c>, whatever the phase row says — except for the
/// closing phase, which keeps its own work type.
///
/// A READ-ONLY proof is reviewer-shaped too: it does not hand off or request
/// review, so there is no status label left to say who should run it. The
/// VERIFY INTENT is the label, and it makes the work type <c>review</c>.
/// </summary>
public static class EffectiveProfile
{
    /// <summary>The declared governance role the reviewer runs as.</summary>
    public const string ReviewRole = "governance";

    /// <summary>The review work type carried by every reviewer launch.</summary>
    public const string ReviewWorkType = "review";

    /// <summary>The canonical closing phase.</summary>
    public const string ClosureWorkType = "closure";

    /// <summary>
    /// True when work is waiting on a review: the row's own review status, or
    /// the shared <c>awaiting-approval</c> status.
    /// </summary>
    public static bool IsReviewState(string? phaseStatus) =>
        string.Equals(phaseStatus, ReviewWorkType, StringComparison.OrdinalIgnoreCase)
        || string.Equals(phaseStatus, "awaiting-approval", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the phase work type is the closing phase.</summary>
    public static bool IsClosure(string? phaseWorkType) =>
        string.Equals(phaseWorkType?.Trim(), ClosureWorkType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The work type a phase's runner launches as — the same lookup
    /// <see cref="Resolve"/> and <see cref="DispatchExecutor"/>'s handoff
    /// verification agree on. A verify intent makes it a review.
    /// </summary>
    public static string WorkType(string? phaseWorkType, string? phaseStatus, string? intent = null)
    {
        if (IsReviewState(phaseStatus) && IsClosure(phaseWorkType))
        {
            return phaseWorkType!;
        }
        var reviewerShaped = string.Equals(intent, "verify", StringComparison.OrdinalIgnoreCase)
            || RunsAsReviewer(phaseWorkType, phaseStatus);

        return reviewerShaped
            ? ReviewWorkType
            : phaseWorkType!;
    }

    /// <summary>Which (role, work type) this launch resolves, per the above.</summary>
    public static (string Role, string WorkType) Resolve(
        string? phaseRole, string? phaseWorkType, string? phaseStatus)
    {
        if (!RunsAsReviewer(phaseWorkType, phaseStatus))
        {
            return (phaseRole!, WorkType(phaseWorkType, phaseStatus));
        }
        return (ReviewRole, ReviewWorkType);
    }

    /// <summary>
    /// The precedence seam for <see cref="WorkType"/> and
    /// <see cref="Resolve"/>: a review-state row runs as the reviewer unless
    /// it is the closing phase.
    /// </summary>
    private static bool RunsAsReviewer(string? phaseWorkType, string? phaseStatus) =>
        IsReviewState(phaseStatus) && !IsClosure(phaseWorkType);
}
