namespace PriroTec.Conductor.Issues;

/// <summary>
/// One issue in the list, as served per item. The open form and verdicts
/// (open/review-ready/rejected + linked/accepted/rejected) are computed by
/// <c>IssueService</c> from the acceptance gate, the criteria counts and the
/// linked tasks.
///
/// <para>
/// A <c>record</c>: the optional fields are optional primary-constructor
/// parameters (defaults: null/false/0, so construction sites that omit them
/// are unchanged). Property (serialization) order: the parameters first,
/// with <see cref="IssueRef"/> and <see cref="ExternalRef"/> last.
/// </para>
/// </summary>
public sealed record IssueSummary(
    long Id,
    string Project,
    string IssueRef,
    string? ExternalRef,
    string Title,
    string? Description,
    string Source,
    int Number,
    string Kind,
    string? Reporter,
    string OpenedAt,
    string Progress,
    int ProgressPercent,
    string? AcceptanceVerdict,
    string? AcceptanceBy,
    string? AcceptanceAt,
    string? AcceptanceNote,
    string[] LinkedTaskRefs,
    int CriteriaTotal,
    int CriteriaApproved,
    string? ArchivedAt = null,
    string? ArchivedBy = null,
    string? RejectionClass = null,
    bool AwaitingReacceptance = false,
    string? StallReason = null,
    bool AwaitingCriterionApproval = false,
    int UncoveredCriteria = 0,
    bool AwaitingRejectionFollowUp = false,
    bool AwaitingAnswer = false,
    string? OldestOpenQuestionAt = null,
    string? OldestUnapprovedCriterionAt = null,
    int? PhasesDone = null,
    int? PhasesTotal = null,
    string? CreatedAt = null,
    string? ModifiedAt = null)
{
    /// <summary>The issue id.</summary>
    public long Id { get; init; } = Id;

    public string Project { get; init; } = Project;

    /// <summary>The issue title.</summary>
    public string Title { get; init; } = Title;

    /// <summary>The description (nullable; an absent description stays null).</summary>
    public string? Description { get; init; } = Description;

    public string Source { get; init; } = Source;

    /// <summary>The issue number.</summary>
    public int Number { get; init; } = Number;

    /// <summary>The issue kind.</summary>
    public string Kind { get; init; } = Kind;

    /// <summary>The reporter (optional: null when unknown).</summary>
    public string? Reporter { get; init; } = Reporter;

    /// <summary>When the issue was opened.</summary>
    public string OpenedAt { get; init; } = OpenedAt;

    /// <summary>
    /// The computed progress form — a projection over the gate + the
    /// criteria counts, computed by <c>IssueService</c>.
    /// </summary>
    public string Progress { get; init; } = Progress;

    /// <summary>
    /// The progress number: the approved share, computed inside
    /// <c>IssueService</c>.
    /// </summary>
    public int ProgressPercent { get; init; } = ProgressPercent;

    // ---- THE ISSUE'S ACCEPTANCE GATE (verdict = {verdict, by, at, note?}) ----

    /// <summary>The acceptance verdict (null = the gate is open).</summary>
    public string? AcceptanceVerdict { get; init; } = AcceptanceVerdict;

    /// <summary>Who decided the verdict (null = open).</summary>
    public string? AcceptanceBy { get; init; } = AcceptanceBy;

    /// <summary>When the verdict was decided (null = open).</summary>
    public string? AcceptanceAt { get; init; } = AcceptanceAt;

    /// <summary>The optional deciding comment (null = none).</summary>
    public string? AcceptanceNote { get; init; } = AcceptanceNote;

    /// <summary>
    /// The raw list of linked task refs — not materialized to the tasks
    /// here.
    /// </summary>
    public string[] LinkedTaskRefs { get; init; } = LinkedTaskRefs;

    // ---- Per-criterion list cells ----
    // The two counts (not the ids).

    /// <summary>The number of criteria.</summary>
    public int CriteriaTotal { get; init; } = CriteriaTotal;

    /// <summary>The number of approved criteria.</summary>
    public int CriteriaApproved { get; init; } = CriteriaApproved;

    // ---- Archive marker cells ----

    /// <summary>When the issue was archived (optional: null = unarchived).</summary>
    public string? ArchivedAt { get; init; } = ArchivedAt;

    /// <summary>Who archived the issue (null = unarchived).</summary>
    public string? ArchivedBy { get; init; } = ArchivedBy;

    // ---- Rejection classification cell ----

    /// <summary>The rejection class (optional: null until a per-criterion rejection).</summary>
    public string? RejectionClass { get; init; } = RejectionClass;

    // ---- Re-acceptance state ----

    /// <summary>True when a rejected issue awaits re-acceptance.</summary>
    public bool AwaitingReacceptance { get; init; } = AwaitingReacceptance;

    // ---- Stall reason ----

    /// <summary>Why the issue is stalled; null = not stalled.</summary>
    public string? StallReason { get; init; } = StallReason;

    /// <summary>
    /// True when the owner graded the issue's criteria but has not issued
    /// the final verdict yet.
    /// </summary>
    public bool AwaitingCriterionApproval { get; init; } = AwaitingCriterionApproval;

    /// <summary>
    /// The number of approved criteria that no live task covers
    /// (0 = every approved criterion is covered, or there is none).
    /// </summary>
    public int UncoveredCriteria { get; init; } = UncoveredCriteria;

    /// <summary>
    /// True when the issue is rejected and no live task is on it, so a
    /// follow-up is open.
    /// </summary>
    public bool AwaitingRejectionFollowUp { get; init; } = AwaitingRejectionFollowUp;

    /// <summary>
    /// True when an open question on the issue addressed to the user (or
    /// to no addressee) is waiting on an answer.
    /// </summary>
    public bool AwaitingAnswer { get; init; } = AwaitingAnswer;

    /// <summary>
    /// The write time of the oldest open user-addressed question; null when
    /// no open user-addressed question exists.
    /// </summary>
    public string? OldestOpenQuestionAt { get; init; } = OldestOpenQuestionAt;

    /// <summary>
    /// The approval-event time of the oldest unsettled approved criterion;
    /// null when every approved criterion is settled.
    /// </summary>
    public string? OldestUnapprovedCriterionAt { get; init; } = OldestUnapprovedCriterionAt;

    /// <summary>
    /// The number of phases done (null when there is no phase plan).
    /// </summary>
    public int? PhasesDone { get; init; } = PhasesDone;

    /// <summary>
    /// The total number of phases of the plan (null when there is no plan).
    /// </summary>
    public int? PhasesTotal { get; init; } = PhasesTotal;

    /// <summary>The creation date cell.</summary>
    public string? CreatedAt { get; init; } = CreatedAt;

    /// <summary>The editing date cell.</summary>
    public string? ModifiedAt { get; init; } = ModifiedAt;

    /// <summary>
    /// The human reference. When none is given it falls back to the
    /// external reference, then to <c>{Source}#{Number}</c>.
    /// </summary>
    public string IssueRef { get; init; } =
        !string.IsNullOrWhiteSpace(IssueRef) ? IssueRef
        : !string.IsNullOrWhiteSpace(ExternalRef) ? ExternalRef
        : $"{Source}#{Number}";

    /// <summary>
    /// The nullable external reference, distinct from <see cref="IssueRef"/>.
    /// Null when blank, or when no reference was given and it only repeats
    /// <c>{Source}#{Number}</c>.
    /// </summary>
    public string? ExternalRef { get; init; } =
        !string.IsNullOrWhiteSpace(ExternalRef)
        && (!string.IsNullOrWhiteSpace(IssueRef) || ExternalRef != $"{Source}#{Number}")
            ? ExternalRef
            : null;
}
