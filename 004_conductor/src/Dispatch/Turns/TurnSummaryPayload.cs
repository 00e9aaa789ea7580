namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One narrow aggregate over a turn's records — what channels receive instead
/// of N per-record payloads (ADR-009). The `doot.turns.<id>`
/// subject (`tools/conductor/README.md`) carries this once per turn; each
/// channel decides its own fast path and aggregation as subscribers.
/// </summary>
/// <remarks>
/// Built exclusively from shipped ledger/derivation/cost surfaces — this is a
/// read model, not a new store. `CostFragment` is deliberately ABSENT:
/// token counts here are passed through raw, and
/// `PriroTec.Conductor.Pricing.Cost.From` stays the single USD derivation the
/// channel applies per row (dispatch problem statement §
/// "One new concern... mechanically: a row is one row").
///
/// `GoalId` is deliberately NOT a field (ADR-009 §"Goal detection —
/// deferred") — goal correlation ships as a pure derivation over a turn's
/// `procedure` records (`Goal.DeriveGoal`), degraded to `[]` off 1c2's
/// attribution. A goals table projects that derivation forward rather
/// than demanding 1c2 implicitly.
///
/// Single timestamp rule (ADR-009 failure-modes § 2):
/// `CreatedAt`/`ClosedAt` are the earliest dispatched row's `DispatchedAt`
/// and the turn's self-close row's `ClosedAt` — never a second "when this
/// turn happened" clock. `ClosedAt` is `null` when no self-close row
/// exists yet (a commissioned-but-not-yet-closed turn).
///
/// The review fields — <see cref="DispatchReviewId"/>,
/// <see cref="DispatchReviewResult"/>, <see cref="DispatchPhaseStatus"/> — are
/// this OUTER dispatch's parent-track `code-review`/`phase-status` review
/// handles (<see cref="DispatchReviewsRepository"/>): the dispatcher's own
/// verdict and the enforced close-time bookkeeping, distinct from the child's
/// in-transcript `review-requested`/`review-delivered` round-trip.
/// </remarks>
public sealed record TurnSummaryPayload(
    string DispatchId,
    string TaskRef,
    int? PhaseNumber,
    string? Lane,
    string? Intent,
    string Model,
    string ExecutionProfile,
    string? BirthOutcome,
    long? InputTokens,
    long? OutputTokens,
    long? CacheWrite1hTokens,
    long? CacheWrite5mTokens,
    long? CacheReadTokens,
    string BuildResult,
    string BuildClass,
    string KeyId,
    DateTime CreatedAt,
    DateTime? ClosedAt,
    IReadOnlyList<TurnSummaryClose> Closes,
    IReadOnlyList<TurnSummaryKey> KeyIds,
    long? DispatchReviewId,
    string? DispatchReviewResult,
    string? DispatchPhaseStatus,
    // The lead's own surface.* tags. `null` = absence honestly derived (no
    // AddressIssue call recorded for this turn).
    string? IssueRef = null,
    int? IssueWorkOrdinal = null)
{
    public string DispatchId { get; init; } = DispatchId;
    public string TaskRef { get; init; } = TaskRef;
    public int? PhaseNumber { get; init; } = PhaseNumber;
    public string? Lane { get; init; } = Lane;
    public string? Intent { get; init; } = Intent;
    public string Model { get; init; } = Model;
    public string ExecutionProfile { get; init; } = ExecutionProfile;
    public string? BirthOutcome { get; init; } = BirthOutcome;
    public long? InputTokens { get; init; } = InputTokens;
    public long? OutputTokens { get; init; } = OutputTokens;
    public long? CacheWrite1hTokens { get; init; } = CacheWrite1hTokens;
    public long? CacheWrite5mTokens { get; init; } = CacheWrite5mTokens;
    public long? CacheReadTokens { get; init; } = CacheReadTokens;
    public string BuildResult { get; init; } = BuildResult;
    public string BuildClass { get; init; } = BuildClass;
    public string KeyId { get; init; } = KeyId;
    public DateTime CreatedAt { get; init; } = CreatedAt;
    public DateTime? ClosedAt { get; init; } = ClosedAt;
    public IReadOnlyList<TurnSummaryClose> Closes { get; init; } = Closes;
    public IReadOnlyList<TurnSummaryKey> KeyIds { get; init; } = KeyIds;
    public long? DispatchReviewId { get; init; } = DispatchReviewId;
    public string? DispatchReviewResult { get; init; } = DispatchReviewResult;
    public string? DispatchPhaseStatus { get; init; } = DispatchPhaseStatus;
    public string? IssueRef { get; init; } = IssueRef;
    public int? IssueWorkOrdinal { get; init; } = IssueWorkOrdinal;
}

/// <summary>One close history event projected from the turn's self-author record.</summary>
public sealed record TurnSummaryClose(
    DateTime ClosedAt,
    string CloseReason,
    string? ClosedBy,
    string? CloseArm,
    DateTime? ReopenedAt);

/// <summary>One key this turn bore (lease plane, opaque to the Conductor).</summary>
public sealed record TurnSummaryKey(string KeyId, DateTime BoundAt);
