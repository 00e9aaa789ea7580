namespace PriroTec.Conductor.Pending;

/// <summary>
/// One question awaiting a decision. <see cref="Address"/> locates its backing
/// surface: a phase, an approval candidate, a task-level KB candidate, or a
/// rule issue.
/// </summary>
/// <param name="Kind">What kind of question this is: an open phase question,
/// an approval candidate, a reusable-rule proposal, or a KB candidate.</param>
/// <param name="Address">The address of the backing surface.</param>
/// <param name="Title">Short label for the answer page.</param>
/// <param name="Context">Supporting detail shown beside the question.</param>
/// <param name="AnswerOwner">Who is expected to answer.</param>
/// <param name="Blocking">Whether work cannot continue without an answer.
/// Null when unknown.</param>
/// <param name="AgeHours">Hours the item has been waiting; null when unknown.</param>
/// <param name="UnapprovedCriteria">For an approval-candidate item, how many of
/// the phase's candidates are still unapproved. Null for every other kind of
/// item.</param>
/// <param name="KbCandidate">Structured fields for a KB-candidate item; null
/// for every other item kind.</param>
/// <param name="WaitingSince">When the item began waiting. Null when unknown.</param>
/// <param name="Owner">Who is waiting on the answer; null when unassigned.</param>
/// <param name="Read">Whether the item has been read. Null when unknown.</param>
public sealed record PendingItem(
    string Kind,
    PendingAddress Address,
    string Title,
    string Context,
    string AnswerOwner,
    bool? Blocking,
    int? AgeHours,
    int? UnapprovedCriteria = null,
    PendingKbCandidate? KbCandidate = null,
    DateTimeOffset? WaitingSince = null,
    string? Owner = null,
    bool? Read = null)
{
    /// <summary>Stable answer-path key for the item.</summary>
    public required string Key { get; init; }
}

/// <summary>
/// Coordinates for one pending work item, together with its product-level
/// browse group.
/// </summary>
/// <param name="TaskRef">Stable task identifier, e.g. "T0015".</param>
/// <param name="PhaseNumber">Phase number within the task; null for
/// task-level candidates.</param>
public sealed record PendingAddress(
    string? TaskRef = null,
    int? PhaseNumber = null,
    int? QuestionOrdinal = null,
    long? CandidateId = null,
    string? IssueSource = null,
    int? IssueNumber = null,
    string? IssueRef = null)
{
    /// <summary>Product-level browse grouping.</summary>
    public required string Group { get; init; }
}

/// <summary>
/// Structured KB-candidate fields rendered on a KB-candidate
/// <see cref="PendingItem"/>: declaring target, scope, same-target candidate
/// count, and when the agent declared it.
/// </summary>
/// <param name="TargetKind">Declaring target kind ("task", "phase", or "detector").</param>
/// <param name="Scope">Declared scope of the candidate.</param>
/// <param name="TargetSlug">Declaring target slug (task reference, phase
/// reference, or detector name).</param>
/// <param name="SameTargetCount">How many candidates share this target; null
/// when the caller did not count them.</param>
/// <param name="DeclaredAt">When the agent declared the candidate.</param>
public sealed record PendingKbCandidate(
    string TargetKind,
    string Scope,
    string TargetSlug,
    int? SameTargetCount,
    string DeclaredAt);

/// <summary>
/// Counts for candidate-shaped review work.
/// </summary>
/// <param name="Total">Count of every candidate item, read or not.</param>
/// <param name="Read">Count of candidate items considered read.</param>
/// <param name="OldestAgeHours">Age of the oldest item, in whole hours; null
/// when there are no candidates.</param>
/// <param name="LegacyGapPhaseCount">Count of older per-phase explicit-gap
/// candidates.</param>
public sealed record PendingKbCandidateSummary(
    int Total,
    int Read,
    int? OldestAgeHours,
    int LegacyGapPhaseCount);
