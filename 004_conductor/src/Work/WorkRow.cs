using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Work;

// What the Workboard (PRD-0021) renders. The unit--of-work shape (PRD-0021 Assumption A):
// exactly one of Issue / Task is set — an open backlog issue, or an in-flight (not-yet-Resolved)
// live/orphaned/spent Pending Task. A Closed issue belongs to "recently closed", never to the
// "working" table, so it has no place here.
//
// Kind is "issue" (a backlog Issue row) or "task" (an in-flight Pending Task row). SortAt for a task
// is the observable oldest-Phase timestamp; it is null when no Phase row resolves or when the current
// process's replay window failed. SortNumber is the issue number when present and the grouped task's
// newest #### finding number otherwise. The service re-sorts; these fields exist so equality,
// serialisation and tests are stable.
public sealed record WorkRow(
	string Kind,
	WorkIssue? Issue,
	WorkTask? Task,
	DateTimeOffset? SortAt,
	int? SortNumber);

// PRD-0021 §10. Stable dictionary keys carried as the service's ABSENCE ledger and serialised as a
// JSON array of strings — never object keys, and no reason words beside them: the renderer resolves
// the key against its own dictionary. NEVER #### finding numbers / UUIDs / app-local path ids / raw
// GitHub URLs / raw SQL ids.
public static class WorkAbsenceCodes
{
	// Whole board.
	public const string PhasesUnread = "work.absence.phases.unread";
	// A single Phase source threw while the board still returned 200 with this key ledgered, so a
	// caller can tell "the conductor.db replay failed" (no rows, NOT ledgered) apart from "a criterion
	// update could not be read" (rows present, this key ledgered).
	public const string PhasesFailed = "work.absence.phases.failed";
	public const string LinksFailed = "work.absence.links.failed";
	public const string TasksFailed = "work.absence.tasks.failed";
	public const string IssuesFailed = "work.absence.issues.failed";
	public const string LinksPartial = "work.absence.links.partial";
	public const string IssuesTruncated = "work.absence.issues.truncated";
	// Per-row. A `task` row's what/why line could not be read, or --scope is off so a brand-new, not-yet-
	// finding task has no message to show — either way its own description is a volatile, per-run
	// findings summary that must NOT graduate to the caller (PRD-0021 §6c). Never a free-text
	// explanation; the renderer resolves the key to display prose. An `issue` row is not a `task` row:
	// it falls straight back to the placeholder WITHOUT carrying this key, so one missing signal no
	// longer ledgers an absence BOTH here and again as issues.failed.
	public const string SourceUnread = "work.absence.source.unread";
	// A sealed task's own issue records no Closed/Resolved transition (e.g. its close happened in GitHub
	// with no durable record). Names up front why the Phase history does not hang on the close.
	public const string AcceptUnrecorded = "work.absence.accept.unrecorded";
	// One Phase row exists but its timestamp cannot be read, so no Phase is ordered: the task ranks as
	// untimelined. The claim checkout reads the same table BY ID, so this never costs the resume (§2b).
	public const string PhaseUntimelined = "work.absence.phase.untimelined";
	// A sealed task's own issue is already Closed in GitHub, yet the conductor's GitHubLink carries no
	// Closed/Resolved transition for it — its close happened entirely outside the conductor. Unlike
	// AcceptUnrecorded this names the stronger fact (closed in GitHub, not merely unknown to the link)
	// and offers the caller a recovery command.
	public const string ClosesUnrecorded = "work.absence.closes.unrecorded";

	public static readonly IReadOnlyList<string> All =
	[
		PhasesUnread, PhasesFailed, LinksFailed, TasksFailed, IssuesFailed, LinksPartial,
		IssuesTruncated, SourceUnread, AcceptUnrecorded, PhaseUntimelined, ClosesUnrecorded,
	];
}

// One bounded re-read's outcome (PRD-0021 §10: "the bounded re-reads surface as the same per-source
// freshness metadata the Pending Tasks view already publishes (count, total)"). `Failure` carries the
// answerable exception on the returned SNAPSHOT only: the HTTP boundary returns the board's
// `absence` ledger, never an exception.
public sealed record WorkSourceState(string Source, bool Read, int Count, int? Total, PendingSourceFailure? Failure)
{
	public const string Issues = "issues";
	public const string IssueLinks = "issue-links";
	public const string Tasks = "tasks";
	public const string Phases = "phases";
	public const string Roster = "roster";
}
