/*
 * Immutable records for an issue's acceptance criteria, its links to tasks, phases or workspace
 * items, and paged issue lists that carry a total count.
 */
namespace PriroTec.Conductor.Issues;

/// <summary>
/// Approval source, withdrawal details and linked task refs are optional and default to null.
/// </summary>
public sealed record IssueCriterion(long Id, int Ordinal, string Text, string ApprovedBy, string ApprovedAt, string ProvableAt, string? ApprovedIdentityKey = null, string? ApprovedVia = null, string? WithdrawnAt = null, string? WithdrawnBy = null, string? WithdrawReason = null, string[]? LinkedTaskRefs = null);

public sealed record IssueLink(long Id, string Kind, long? TaskId, int? TaskNumber, string? TaskRef, long? PhaseId, int? PhaseNumber, long? WorkspaceItemId, string? WorkspaceItemKey, int? CriterionOrdinal = null);

public sealed record IssueListResultPage(IReadOnlyList<IssueSummary> Items, int Total);

public sealed record IssueListPage(IReadOnlyList<IssueSummary> Items, int Total);
