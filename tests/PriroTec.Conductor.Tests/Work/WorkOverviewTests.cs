/*
 * Calls WorkOverviewProjection.Build directly on in-memory inputs, with no host or HTTP. The Build
 * helper fixes the project, the clock At, an empty pending view and empty issue-detail and phase
 * maps. Only the query, the issue-list read and the tasks vary, so each test isolates paging, view
 * filtering or absence reporting.
 */
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Pending;
using PriroTec.Conductor.Work;

namespace PriroTec.Conductor.Tests.Work;

public sealed class WorkOverviewTests
{
    private static readonly DateTimeOffset At = new(2025, 1, 10, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// day offsets CreatedAt from At, which is the key that "acilis" sorting uses.
    /// </summary>
    private static TaskSummary Task(int number, int day) =>
        new(number, "t" + number, "open", "dev", "feature", 1, "demo", "app", "", 0, 0, 0, CreatedAt: At.AddDays(day));

    /// <summary>
    /// Paging is resolved from the query first. The phase map is empty, so every task comes out
    /// without a phase read.
    /// </summary>
    private static WorkOverview Build(WorkOverviewQuery query, WorkRead<IssueListResultPage> issues, params TaskSummary[] tasks) =>
        WorkOverviewProjection.Build(new WorkOverviewInputs("demo", WorkOverviewPaging.Resolve(query), issues,
            new Dictionary<string, WorkRead<IssueDetail>>(), new WorkRead<TaskListPage>(new TaskListPage(tasks, tasks.Length), null),
            new Dictionary<int, WorkRead<IReadOnlyList<PhaseSummary>>>(), [], [],
            new PendingView("demo", [], [], PendingView.Complete, At), _ => null!, At));

    /// <summary>
    /// A successful read of zero issues, as opposed to the failed read (null value plus failure)
    /// used below.
    /// </summary>
    private static readonly WorkRead<IssueListResultPage> NoIssues = new(new IssueListResultPage([], 0), null);

    [Fact]
    public void Overview_PagesIssuelessTasksByOpeningAndCountsEveryView()
    {
        // Creation days 1, 3, 2 sorted newest first give 2, 3, 1. Offset 0 with limit 2 keeps [2,
        // 3].
        var view = Build(new("acik", "acilis", 0, 2), NoIssues, Task(1, 1), Task(2, 3), Task(3, 2));

        Assert.Equal([2, 3], view.Rows.Select(r => r.Task!.Number));
        Assert.All(view.Rows, r => Assert.Equal("talepsiz", r.Kind));
        // Total 3, offset 0, limit 2, next 2 = offset + limit.
        Assert.Equal(new WorkGroupPage(3, 0, 2, 2), view.Page);
        // View counts cover all three tasks, not just the page shown.
        Assert.Equal([new WorkCount("acik", 3), new WorkCount("ajanli", 0), new WorkCount("kabul-bekleyen", 0)], view.Views!);
        // Faz listesi okunmayan task bunu soyler; "faz yok" demez.
        Assert.Equal("work.absence.phases.unread", view.Rows[0].Task!.PhasesAbsenceCode);
    }

    [Theory]
    [InlineData("ajanli")]
    [InlineData("kabul-bekleyen")]
    public void Overview_AgentAndAcceptanceViewsHideIdleIssuelessTasks(string filter) =>
        Assert.Empty(Build(new(filter, null, null, null), NoIssues, Task(1, 1)).Rows);

    [Fact]
    public void Overview_UnreadIssueListIsAnAbsenceNotAnEmptyInbox()
    {
        var failure = new PendingSourceFailure("gateway.unavailable", "baglanti yok", 503, null);
        var view = Build(new(null, null, null, null), new WorkRead<IssueListResultPage>(null, failure), Task(1, 1));

        // A failed issue read reports its own absence code rather than an empty issue list.
        Assert.Equal("work.absence.issues.failed", view.IssuelessAbsenceCode);
        Assert.False(view.Sources.Single(s => s.Source == WorkSourceState.Issues).Read);
        // The task row still appears even though the issue source failed.
        Assert.Single(view.Rows);
    }
}
