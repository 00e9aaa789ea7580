using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Work;

// The single home of the combined work read. The issue list, the task list, the pending view and the
// turn roster are read concurrently. The issue and task reads each run in their own per-read failure
// scope. The lane occupancy is then composed, and the pure WorkOverviewProjection folds everything
// into the rows.
public sealed class WorkOverviewReader
{
    private readonly ITaskServerClient taskServer;
    private readonly IIssueClient issues;
    private readonly PendingService pending;
    private readonly TurnSessionHost host;
    private readonly ITurnLedger ledger;
    private readonly BuildService builds;
    private readonly System.TimeProvider clock;

    // Server-side cap for the issue and task reads.
    public const int ListLimit = 200;

    // The per-read fan-out cap: at most this many reads are ever in flight (the issue-detail map and
    // the per-task phase fetches share it).
    public const int ReadParallelism = 4;

    public WorkOverviewReader(ITaskServerClient taskServer, IIssueClient issues, PendingService pending,
        TurnSessionHost host, ITurnLedger ledger, BuildService builds, System.TimeProvider clock)
    {
        this.taskServer = taskServer;
        this.issues = issues;
        this.pending = pending;
        this.host = host;
        this.ledger = ledger;
        this.builds = builds;
        this.clock = clock;
    }

    // The project is required; an empty value is rejected before any read.
    public async System.Threading.Tasks.Task<WorkOverview> ReadAsync(
        string project, WorkOverviewQuery query, System.Threading.CancellationToken ct = default)
    {
        WorkOverviewResolvedQuery resolved = WorkOverviewPaging.Resolve(query);
        if (string.IsNullOrWhiteSpace(project))
        {
            throw ConductorException.Rejected(
                "work.overview.project.required", "Birlesik is okumasi proje-zorunludur.");
        }

        string slug = project.Trim();
        var list = this.ReadIssuesAsync(slug, ct);
        var task = TryReadAsync(() => this.taskServer.ListTasksAsync(
            null, slug, null, WorkOverviewReader.ListLimit, null, null, null, null, true, ct), ct);
        var pendingTask = this.pending.ReadAsync(slug, ct);
        var roster = this.host.ReadRosterCodedAsync(false, ct);
        await System.Threading.Tasks.Task.WhenAll(list, task, pendingTask, roster);
        var (issueList, details) = await list;
        // The occupancy is treated as authoritative only when the roster read raised no coded warnings.
        var (openSessions, _, rosterWarnings, _) = await roster;
        var occupants = TurnLaneOccupancy.Of(openSessions, this.ledger.ListOpen(), rosterWarnings.Count == 0);
        var laneJobs = this.builds.ListLatestByLaneTree()
            .GroupBy(j => SqliteLaneTreeStore.Key(j.LaneTreePath), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.MaxBy(j => j.RequestedAt)!, StringComparer.Ordinal);
        var inputs = new WorkOverviewInputs(slug, resolved, issueList, details, await task,
            new Dictionary<int, WorkRead<IReadOnlyList<PhaseSummary>>>(), occupants, rosterWarnings,
            await pendingTask, entry => this.BuildOf(entry, laneJobs), this.clock.GetUtcNow());
        var phases = await this.ReadPhasesAsync(WorkOverviewProjection.PhaseReads(inputs), ct);
        return WorkOverviewProjection.Build(inputs with
        {
            Phases = phases,
            ReadAt = this.clock.GetUtcNow()
        });
    }

    // The issue inbox is the anchor: one paged read over the whole project; each issue with linked
    // tasks gets its own bounded, parallel, failure-scoped detail read.
    private async System.Threading.Tasks.Task<(WorkRead<IssueListResultPage?> List, System.Collections.Generic.IReadOnlyDictionary<string, WorkRead<IssueDetail?>> Details)>
        ReadIssuesAsync(string project, System.Threading.CancellationToken ct)
    {
        var list = await TryReadAsync(() => this.issues.ListIssuesPageAsync(
            project, new IssueListFilters(null, null, false), ListLimit, ct), ct);
        if (list.Value is not { } page)
        {
            return (list, new System.Collections.Generic.Dictionary<string, WorkRead<IssueDetail?>>());
        }

        var linked = page.Items.Where(i => i.LinkedTaskRefs.Length > 0).ToList();
        var calls = await ParallelReads.MapAsync(
            linked, ReadParallelism,
            (issue, t) => TryReadAsync(
                () => this.issues.GetIssueAsync(project, new IssueAddress(null, null, null, issue.IssueRef), t), t), ct);
        var details = linked
            .Select((issue, i) => (issue.IssueRef, calls[i]))
            .ToDictionary(d => d.IssueRef, d => d.Item2, StringComparer.Ordinal);
        return (list, details);
    }

    // The phase reads fan out with the same cap and per-task failure scope.
    private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<int, WorkRead<IReadOnlyList<PhaseSummary>>>>
        ReadPhasesAsync(System.Collections.Generic.IReadOnlyList<int> taskNumbers, System.Threading.CancellationToken ct)
    {
        var calls = await ParallelReads.MapAsync(
            taskNumbers, ReadParallelism,
            (number, t) => TryReadAsync(() => this.taskServer.ListPhasesAsync(number, t), t), ct);
        return taskNumbers.Select((number, i) => (number, calls[i]))
            .ToDictionary(p => p.number, p => p.Item2);
    }

    // Per-read failure scope: only a source failure becomes data on its read; anything else propagates.
    private static async System.Threading.Tasks.Task<WorkRead<T?>> TryReadAsync<T>(
        System.Func<System.Threading.Tasks.Task<T>> read, System.Threading.CancellationToken ct) where T : class
    {
        try
        {
            return new WorkRead<T?>(await read(), null);
        }
        catch (System.Exception e) when (PendingSourceFailure.IsSourceFailure(e, ct))
        {
            return new WorkRead<T?>(null, PendingSourceFailure.From(e));
        }
    }

    // A row's live tur: its durable buildJobId; a phase turn also claims a hat — the latest hat
    // request for its exact lane tree + task + phase; null when neither exists.
    private LaneBuildState? BuildOf(TurnLedgerEntry entry, System.Collections.Generic.IReadOnlyDictionary<string, BuildLaneTreeRequest> laneJobs)
    {
        if (!string.IsNullOrWhiteSpace(entry.BuildJobId))
        {
            return LaneBuildState.Read(this.builds, entry.BuildJobId!, "tur");
        }

        if (entry.Bound() is TurnRecordBinding.Phase phase &&
            laneJobs.TryGetValue(SqliteLaneTreeStore.Key(entry.WorktreePath), out var laneRequest) &&
            laneRequest.IsFrom(phase.TaskNumber, phase.PhaseNumber))
        {
            return LaneBuildState.Read(this.builds, laneRequest.JobId, "hat");
        }

        return null;
    }
}

// The outcome of one read: the value on success, the source failure otherwise.
public sealed record WorkRead<T>(T? Value, PendingSourceFailure? Failure) where T : class;
