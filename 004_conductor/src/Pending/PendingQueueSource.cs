/*
 * Immutable records holding a read of a project's pending queue: its items, each with an address
 * and optional Kb candidate, plus source states and the read time.
 */
namespace PriroTec.Conductor.Pending;

public sealed record PendingQueueSource(
    string Project,
    IReadOnlyList<PendingQueueSourceItem> Items,
    IReadOnlyList<PendingQueueSourceState> Sources,
    string Coverage,
    DateTimeOffset ReadAt,
    PendingQueueSourceKbSummary? KbCandidates = null);

/// <summary>
/// Blocking and WaitingSince are nullable, so an unknown value stays distinct from false or a known
/// time.
/// </summary>
public sealed record PendingQueueSourceItem(
    string Key,
    string Group,
    string Kind,
    PendingQueueSourceAddress Address,
    string Title,
    string Context,
    string AnswerOwner,
    bool? Blocking,
    DateTimeOffset? WaitingSince,
    string Owner,
    int? UnapprovedCriteria = null,
    PendingQueueSourceKbCandidate? KbCandidate = null);

/// <summary>
/// Every field defaults to null, so an address sets only the identifiers that apply.
/// </summary>
public sealed record PendingQueueSourceAddress(
    string? TaskRef = null,
    int? PhaseNumber = null,
    int? QuestionOrdinal = null,
    long? CandidateId = null,
    string? IssueRef = null,
    string? IssueSource = null,
    int? IssueNumber = null);

public sealed record PendingQueueSourceKbCandidate(
    string TargetKind,
    string Scope,
    string TargetSlug,
    int? SameTargetCount);
