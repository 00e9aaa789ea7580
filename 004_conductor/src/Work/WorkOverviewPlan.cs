/*
 * Declares the data used to build a work overview: the inputs collected from issue, task, phase,
 * lane and pending reads, the rows of a planned page, and a fixed sequence of flow event kinds. A
 * plan row holds either an issue slot or a bare task.
 */
namespace PriroTec.Conductor.Work;

using global::PriroTec.Conductor.Dispatch.Clients;
using global::PriroTec.Conductor.Dispatch.Turns;
using global::PriroTec.Conductor.Issues;

public sealed record WorkOverviewInputs(
	string Project, WorkOverviewResolvedQuery Query, WorkRead<IssueListResultPage> Issues,
	IReadOnlyDictionary<string, WorkRead<IssueDetail>> IssueDetails,
	WorkRead<TaskListPage> Tasks, IReadOnlyDictionary<int, WorkRead<IReadOnlyList<PhaseSummary>>> Phases,
	IReadOnlyList<TurnLaneOccupant> Occupants, IReadOnlyList<global::PriroTec.Conductor.Errors.CodedText> RosterWarnings,
	global::PriroTec.Conductor.Pending.PendingView Pending,
	Func<TurnLedgerEntry, LaneBuildState> BuildOf, DateTimeOffset ReadAt);

/// <summary>
/// PageTasks reads Linked, not Shown, so a linked task still counts toward the page even if it is
/// not in Shown.
/// </summary>
public sealed record WorkIssueSlot(
	IssueSummary Issue, IReadOnlyList<int> Linked, IReadOnlyList<int> Shown);

/// <summary>
/// A row with a null Issue must carry a Task, because PageTasks reads Task.Value for it.
/// </summary>
public sealed record WorkPlanRow(WorkIssueSlot? Issue, int? Task, DateTimeOffset? SortAt, int? SortNumber);

/// <summary>
/// Example: a slot linking tasks 3 and 5, followed by a row for task 5, gives PageTasks [3, 5].
/// </summary>
public sealed record WorkOverviewPlan(IReadOnlyList<WorkPlanRow> Rows, WorkGroupPage Page)
{
	// Distinct task ids of the page in display order (slot linked tasks or the row's own task).
	public IReadOnlyList<int> PageTasks => Rows
		.SelectMany(r => r.Issue is { } i ? i.Linked : [r.Task!.Value])
		.Distinct().ToList();
}

public static class WorkFlowEventKind
{
	public const string Dispatch = "dispatch", Build = "build", Review = "review",
		Close = "close", Revive = "revive", Accept = "accept";
	public static readonly IReadOnlyList<string> Order = [Dispatch, Build, Review, Close, Revive, Accept];
}
