using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.LaneLocks;

public sealed class LaneLockRequests
{
    public const string NotFoundCode = "lane.lock.not.found";

    private LaneBuildRequests lanes;

    private LaneLockService service;

    private DispatchBuildGate gate;

    // Optional: when set, the started job carries a suggested wait command.
    private TurnWaitCommandSource? waitCommands;

    public LaneLockRequests(LaneBuildRequests lanes, LaneLockService service, DispatchBuildGate gate, TurnWaitCommandSource? waitCommands = null)
    {
        this.lanes    = lanes;
        this.service  = service;
        this.gate     = gate;
        this.waitCommands = waitCommands;
    }

    public async Task<LaneLockJob> RequestAsync(
        LaneRoute route,
        int taskNumber,
        int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        var target = await this.lanes.ResolveLaneWorkAsync(
            route, taskNumber, phaseNumber, cancellationToken);

        var (packages, note) = LaneLockRequests.PackagesOf(this.gate, target.Tree, target.Area);

        var job = this.service.Start(new LaneLockRequest(
            target.Seat.Project,
            target.Seat.Lane,
            taskNumber,
            phaseNumber,
            target.TaskRef,
            target.Tree,
            packages,
            note));

        return this.waitCommands is not null ? job with { WaitCommand = this.waitCommands.ForLaneLock(job, target.Tree, target.Seat.Target) } : job;
    }

    /// <summary>
    /// Distinct package dirs the plan would lock for <paramref name="tree"/> at <paramref name="area"/> from its
    /// NPM script steps (first occurrence order preserved), plus an operator note. Only the read‑only
    /// plan resolution is used; nothing is written to the tree. Without a build plan the list is empty
    /// and the note says why; a plan without any package also yields an empty list with a note.
    /// </summary>
    public static (IReadOnlyList<string>? Packages, string? Note) PackagesOf(
        DispatchBuildGate gate, string tree, PhaseArea area)
    {
        var (plan, note) = gate.ResolvePlan(tree, null, area);
        if (plan is null)
            return (Array.Empty<string>(), ConductorMessages.Text("lane.lock.note#no.plan",
                ("note", note ?? "-")));

        var packages = plan.Steps
        .Where(s => s.Kind == BuildStepKind.NpmScript)
        .Select(s => s.Path)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
        return (packages, packages.Count == 0
        ? ConductorMessages.Text("lane.lock.note#no.package")
        : null);
    }

    public LaneLockJob Read(LaneRoute route, string jobId) =>
    this.RequireJob(route, jobId);

    public LaneLockStatusView Status(LaneRoute route, string jobId) =>
    LaneLockStatusView.From(this.RequireJob(route, jobId));

    private LaneLockJob RequireJob(LaneRoute route, string jobId)
    {
        var seat = this.lanes.RequireLaneSeat(route);
        var id   = (jobId ?? string.Empty).Trim();
        if (id.Length is 0)
            throw ConductorException.Rejected("lane.lock.job.required", ConductorMessages.Text("lane.lock.job.required"));
        var job  = this.service.Get(id);
        if (job is null || !string.Equals(job.Project, seat.Project, StringComparison.OrdinalIgnoreCase))
            throw ConductorException.NotFound(NotFoundCode,
                ConductorMessages.Text(NotFoundCode,
                    ("id", id),
                    ("project", seat.Project)));
        return job;
    }
}
