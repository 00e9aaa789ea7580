using System.Runtime.CompilerServices;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Lane publication of the product-work Auto Build Service. The lane's OWN
/// verification build of its own worktree is the same durable, automatic build
/// the coordinator gets for ACCEPT-UNDER-REVIEW — never a standing request and
/// never a flag. Every side effect is a binary step over a coded refusal.
/// </summary>
public sealed class LaneBuildRequests
{
    /// <summary>Measurement kinds valid for lane old-code requests.</summary>
    public static IReadOnlyList<BuildMeasurementKind> MeasurementKinds { get; } = new[]
    {
        BuildMeasurementKind.Probe,
        BuildMeasurementKind.OldCode,
    };

    private readonly ITaskServerClient taskServer;
    private readonly AppPathResolver appPaths;
    private readonly WorktreeProvisioner worktrees;
    private readonly ILaneSeatStore laneSeats;
    private readonly BuildService builds;
    private readonly ITurnLedger ledger;
    private readonly TurnWaitCommandSource? waitCommands;

    public LaneBuildRequests(ITaskServerClient taskServer, AppPathResolver appPathResolver,
        WorktreeProvisioner worktreeProvisioner, ILaneSeatStore laneSeats, BuildService buildService,
        ITurnLedger ledger, TurnWaitCommandSource? waitCommands = null)
    {
        this.taskServer = taskServer;
        appPaths = appPathResolver;
        worktrees = worktreeProvisioner;
        this.laneSeats = laneSeats;
        builds = buildService;
        this.ledger = ledger;
        this.waitCommands = waitCommands;
    }

    /// <summary>
    /// The lane's own verification build of its own current worktree — the mirror
    /// of the coordinator's accept-under-review build. The service records the
    /// dispatch the build verifies as a durable request row; when the request is
    /// attributed to a dispatch, that dispatch is stamped as a reader of the build.
    /// </summary>
    public async Task<BuildJobRecord> RequestAsync(
        LaneRoute route, int taskNumber, int phaseNumber, bool rerun = false,
        CancellationToken cancellationToken = default)
    {
        var target = await ResolveTargetAsync(route, taskNumber, phaseNumber, cancellationToken);
        var request = await LaneRequestAsync(
            target, taskNumber, phaseNumber, "lane-request", rerun, cancellationToken);
        var record = await builds.RequestFromLaneAsync(request, cancellationToken);
        if (request.DispatchId is not null)
        {
            builds.StampReads(record, [new BuildReadStamp(request.DispatchId, null)], "request_build");
        }
        return WithWait(record, target);
    }

    public async Task<BuildJobRecord> RequestProbeAsync(
        LaneRoute route, int taskNumber, int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        var target = await ResolveTargetAsync(route, taskNumber, phaseNumber, cancellationToken);
        var request = await LaneRequestAsync(
            target, taskNumber, phaseNumber, "lane-probe", rerun: false, cancellationToken);
        var record = await builds.RequestProbeFromLaneAsync(request, cancellationToken);
        return WithWait(record, target);
    }

    public async Task<BuildJobRecord> RerunProbeAsync(
        LaneRoute route, int taskNumber, int phaseNumber, string jobId,
        CancellationToken cancellationToken = default)
    {
        var target = await ResolveTargetAsync(route, taskNumber, phaseNumber, cancellationToken);
        var request = await LaneRequestAsync(
            target, taskNumber, phaseNumber, "lane-probe", rerun: false, cancellationToken);
        var record = await builds.RerunProbeAsync(jobId, request, cancellationToken);
        return WithWait(record, target);
    }

    /// <summary>
    /// A lane-owned old-code build of the phase's committed tree. Committed C# is
    /// already source; there is intentionally no intermediate-change decompile path.
    /// </summary>
    public async Task<BuildJobRecord> RequestOldCodeAsync(
        LaneRoute route, int taskNumber, int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        var target = await ResolveTargetAsync(route, taskNumber, phaseNumber, cancellationToken);
        var commit = (target.Phase.GitCommit ?? string.Empty).Trim();
        if (commit.Length == 0)
        {
            throw ConductorException.Rejected(
                "build.oldcode.no.commit",
                ConductorMessages.Text(
                    "build.oldcode.no.commit",
                    ("ref", target.Phase.TaskContext.TaskRef ?? $"#{taskNumber}"),
                    ("phase", phaseNumber)));
        }

        var request = (await LaneRequestAsync(
            target, taskNumber, phaseNumber, "lane-old-code", rerun: false, cancellationToken)) with
        {
            TreeKind = BuildTreeKind.Verify,
            Commit = commit,
        };

        var record = await builds.StartOldCodeAsync(request, cancellationToken);
        return WithWait(record, target);
    }

    /// <summary>
    /// Typed lane measurement intake. Old-code ignores both jobId and probe: the
    /// committed tree is its subject, not a prior measurement.
    /// </summary>
    public async Task<BuildJobRecord> RequestMeasurementAsync(
        LaneRoute route, int taskNumber, int phaseNumber, string kind,
        string? probeJobId, CancellationToken cancellationToken = default)
    {
        var measurement = ParseMeasurementKind(kind);
        var priorId = (probeJobId ?? string.Empty).Trim();
        if (measurement == BuildMeasurementKind.OldCode)
        {
            if (priorId.Length > 0)
            {
                throw ConductorException.Rejected(
                    "build.measurement.probe.job.kind",
                    ConductorMessages.Text(
                        "build.measurement.probe.job.kind",
                        ("kind", SqliteBuildJobStore.Wire(BuildMeasurementKind.OldCode)),
                        ("probe", SqliteBuildJobStore.Wire(BuildMeasurementKind.Probe))));
            }

            return await RequestOldCodeAsync(route, taskNumber, phaseNumber, cancellationToken);
        }

        return priorId.Length > 0
            ? await RerunProbeAsync(route, taskNumber, phaseNumber, priorId, cancellationToken)
            : await RequestProbeAsync(route, taskNumber, phaseNumber, cancellationToken);
    }

    private static BuildMeasurementKind ParseMeasurementKind(string kind)
    {
        var requested = (kind ?? string.Empty).Trim();
        foreach (var candidate in MeasurementKinds)
        {
            if (string.Equals(
                    SqliteBuildJobStore.Wire(candidate),
                    requested,
                    StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        throw ConductorException.Rejected(
            "build.measurement.kind.invalid",
            ConductorMessages.Text(
                "build.measurement.kind.invalid",
                ("kind", requested),
                ("kinds", string.Join(" | ", MeasurementKinds.Select(static k =>
                    SqliteBuildJobStore.Wire(k))))));
    }

    private async Task<BuildRequest> LaneRequestAsync(
        LaneTarget target, int taskNumber, int phaseNumber, string trigger,
        bool rerun, CancellationToken cancellationToken)
    {
        var phase = target.Phase;
        var ctx = phase.TaskContext;
        var (dispatchId, absence) =
            AttributeTurnCoded(target.Matching, target.Seat, taskNumber, phaseNumber);
        return new BuildRequest(
            ctx.Project,
            target.App,
            phase.Scope,
            phase.Role,
            taskNumber,
            phaseNumber,
            BuildTreeKind.Lane,
            await appPaths.ResolveAsync(ctx.Project, ctx.App, ctx.Module, cancellationToken),
            target.Tree,
            null,
            ctx.TaskRef,
            null,
            null,
            null,
            dispatchId,
            null,
            rerun,
            OriginOf(target.Seat, target.Tree,
                      dispatchId is null ? null : target.Matching[0], absence, trigger),
            ledger.FindPhaseArea(taskNumber, phaseNumber)).WithDispatchAbsence(absence);
    }

    private BuildJobRecord WithWait(BuildJobRecord record, LaneTarget target)
        => waitCommands is null
            ? record
            : record with
            {
                WaitCommand = waitCommands.ForLaneBuild(record, target.Tree, target.Seat.Target),
            };

    /// <summary>
    /// Who the agent believes he is — joined from continuity, a witness and the
    /// current turn. Lane 2 must see Lane 1's authorship, never infer it from a
    /// tree path. Identity only: the build's work target lives in the request row.
    /// </summary>
    public static BuildRequestOrigin OriginOf(LaneSeat seat, string tree, TurnLedgerEntry? turn,
        CodedText? turnAbsence, string trigger = "lane-request")
        => new BuildRequestOrigin(
            Trigger: trigger,
            Lane: seat.Lane,
            LaneTreePath: tree,
            TurnName: turn?.SessionName,
            CoordinatorAddress: NullIfBlank(turn?.CoordinatorAddress),
            CoordinatorSessionId: NullIfBlank(turn?.CoordinatorSessionId)).WithCoordinatorAbsence(
            turn is null ? turnAbsence
            : string.IsNullOrWhiteSpace(turn.CoordinatorAddress)
                ? CodedText.Of("build.coordinator.absence.lane.no.address",
                    ConductorMessages.Text("lane.build.origin.absence#no.address",
                        ("dispatchId", turn.DispatchId)),
                    ("dispatchId", turn.DispatchId))
            : string.IsNullOrWhiteSpace(turn.CoordinatorSessionId)
                ? CodedText.Of("build.coordinator.absence.lane.no.session",
                    ConductorMessages.Text("lane.build.origin.absence#no.session",
                        ("dispatchId", turn.DispatchId)),
                    ("dispatchId", turn.DispatchId))
                : null);

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    public async Task<ConeSyncResult> SyncConeAsync(
        LaneRoute route, int taskNumber, int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        var target = await ResolveTargetAsync(route, taskNumber, phaseNumber, cancellationToken);
        var ctx = target.Phase.TaskContext;
        var phase = target.Phase;
        var app = await appPaths.ResolveAsync(ctx.Project, ctx.App, ctx.Module, cancellationToken);
        return await worktrees.SyncConeAsync(
            target.Tree,
            target.App,
            phase.Scope,
            ledger.FindPhaseArea(taskNumber, phaseNumber),
            cancellationToken);
    }

    /// <summary>
    /// The contract's product worktree for a lane phase — the one tree a lane
    /// may measure. Lanes are awake and already hold a current cone (the only
    /// accountable witness ACCEPT-UNDER-REVIEW knows); this is the measurement
    /// subject, never a deciding surface.
    /// </summary>
    public async Task<string> ResolveLaneTreeAsync(
        LaneRoute route, int taskNumber, int phaseNumber,
        CancellationToken cancellationToken = default)
        => (await ResolveTargetAsync(route, taskNumber, phaseNumber, cancellationToken)).Tree;

    /// <summary>The lane's build target: product tree, engineer app, phase scope, and area.</summary>
    public async Task<LaneWorkTarget> ResolveLaneWorkAsync(
        LaneRoute route, int taskNumber, int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        var target = await ResolveTargetAsync(route, taskNumber, phaseNumber, cancellationToken);
        return new LaneWorkTarget(
            target.Seat,
            target.Tree,
            target.Phase.TaskContext.TaskRef,
            ledger.FindPhaseArea(taskNumber, phaseNumber));
    }

    /// <summary>The ledger seat of this lane (weaving projection reads need it).</summary>
    public LaneSeat RequireLaneSeat(LaneRoute route) => RequireSeat(route);

    private async Task<LaneTarget> ResolveTargetAsync(
        LaneRoute route, int taskNumber, int phaseNumber, CancellationToken cancellationToken)
    {
        var seat = RequireSeat(route);

        // The server's view, for project membership and WHO WORKED THE PHASE.
        var phase = await taskServer.GetPhaseAsync(taskNumber, phaseNumber, cancellationToken);
        var ctx = phase.TaskContext;
        var matching = RequireLedgerAddress(
            ledger.ListOpen(), seat, taskNumber, phaseNumber, ctx.TaskRef);

        if (!string.Equals(ctx.Project, seat.Project, StringComparison.OrdinalIgnoreCase))
        {
            throw ConductorException.Rejected(
                "build.lane.project.mismatch",
                ConductorMessages.Text(
                    "lane.build.project.mismatch",
                    ("routeProject", seat.Project),
                    ("phaseProject", ctx.Project),
                    ("task", taskNumber),
                    ("phase", phaseNumber)));
        }

        if (string.IsNullOrWhiteSpace(ctx.App))
        {
            throw ConductorException.Rejected(
                "build.app.required", ConductorMessages.Text(
                    "lane.build.app.required", ("task", taskNumber)));
        }

        var app = AppPathResolver.BuildKey(ctx.Project, ctx.App, ctx.Module);
        var tree = Path.Combine(worktrees.RequireRoot(), app, "prepare-" + seat.Lane);
        if (!Directory.Exists(tree))
        {
            throw ConductorException.Rejected(
                "build.lane.not.prepared",
                ConductorMessages.Text(
                    "lane.build.not.prepared",
                    ("project", seat.Project),
                    ("lane", seat.Lane),
                    ("app", ctx.App),
                    ("tree", tree)));
        }

        return new LaneTarget(seat, phase, ctx.App, matching, tree);
    }

    /// <summary>
    /// One open entry attributed to this build of this seat's lane AND its task
    /// phase; multiple, empty or mis-addressed ledgers all refuse. "The lane's
    /// open dispatch" matched by lane alone was how a phase 3 build came to carry
    /// a phase 2 address while relaying to the holder of phase 3.
    /// </summary>
    public static (string? DispatchId, string? Absence) AttributeTurn(
        IReadOnlyList<TurnLedgerEntry> matching, LaneSeat seat, int taskNumber, int phaseNumber)
    {
        var absence = AttributeTurnCoded(matching, seat, taskNumber, phaseNumber);
        return (absence.DispatchId, absence.Absence?.Text);
    }

    public static (string? DispatchId, CodedText? Absence) AttributeTurnCoded(
        IReadOnlyList<TurnLedgerEntry> matching, LaneSeat seat, int taskNumber, int phaseNumber)
    {
        if (matching.Count == 1)
        {
            return (matching[0].DispatchId, null);
        }

        if (matching.Count == 0)
        {
            return (null, CodedText.Of("build.dispatch.absence.none",
                ConductorMessages.Text("lane.build.turn#none",
                    ("project", seat.Project), ("lane", seat.Lane)),
                ("project", seat.Project), ("lane", seat.Lane)));
        }

        var ids = matching.Select(static h => h.DispatchId).ToArray();
        var absence = CodedText.Of("build.dispatch.absence.ambiguous",
            ConductorMessages.Text("lane.build.turn#ambiguous",
                ("project", seat.Project), ("lane", seat.Lane),
                ("task", taskNumber), ("phase", phaseNumber),
                ("count", matching.Count),
                ("dispatchIds", string.Join(", ", ids))),
            ("project", seat.Project), ("lane", seat.Lane),
            ("task", taskNumber), ("phase", phaseNumber),
            ("count", matching.Count), ("dispatchIds", ids));
        return (null, absence);
    }

    /// <summary>
    /// Lane ownership is proven by seat and turn; the request then names the lane's
    /// actual task phase. A present address must match; an absent legacy address
    /// remains an accountable witness INSIDE that active seat/turn boundary.
    /// </summary>
    public static IReadOnlyList<TurnLedgerEntry> RequireLedgerAddress(
        IReadOnlyList<TurnLedgerEntry> open, LaneSeat seat, int taskNumber, int phaseNumber,
        string? requestedTaskRef)
    {
        var holders = open.Where(e =>
                string.Equals(e.Project, seat.Project, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Lane, seat.Lane, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var exact = holders.Where(h => h.TaskNumber == taskNumber && h.PhaseNumber == phaseNumber)
            .ToList();
        if (holders.Count == 0 || exact.Count > 0)
        {
            return exact;
        }

        var details = string.Join("; ", holders.Select(h => ConductorMessages.Text(
            "lane.build.address.mismatch#part.holder",
            ("dispatchId", h.DispatchId), ("task", h.TaskNumber),
            ("taskRef", h.TaskRef ?? ConductorMessages.Text(
                "lane.build.address.mismatch#part.no.ref")), ("phase", h.PhaseNumber))));
        throw ConductorException.Rejected(
            "build.lane.address.mismatch",
            ConductorMessages.Text(
                "lane.build.address.mismatch",
                ("task", taskNumber),
                ("taskRef", requestedTaskRef ?? ConductorMessages.Text(
                    "lane.build.address.mismatch#part.no.ref")),
                ("phase", phaseNumber), ("project", seat.Project),
                ("lane", seat.Lane), ("addresses", details)));
    }

    /// <summary>
    /// Origin-scoped read. Lane ONE reads ONLY builds stamped with lane ONE's
    /// project, lane and own tree; the job's product-work target may be another
    /// engineer's valid tree. A job id that exists but belongs to
    /// another lane is not found. The first successful read records that proof;
    /// later successful reads of the same build repeat it.
    /// </summary>
    public BuildJobRecord Read(LaneRoute route, string jobId)
    {
        var (seat, record) = RequireLaneJob(route, jobId);
        StampLaneRead(seat, record);
        return record;
    }

    public LaneBuildStatusView Status(LaneRoute route, string jobId)
        => LaneBuildStatusView.From(RequireLaneJob(route, jobId).Record);

    private (LaneSeat Seat, BuildJobRecord Record) RequireLaneJob(LaneRoute route, string jobId)
    {
        var seat = RequireSeat(route);
        var id = (jobId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            throw ConductorException.Rejected(
                "build.job.required", ConductorMessages.Text(
                    "lane.build.job.required#lane"));
        }

        var record = builds.Get(id);
        if (record is null || !string.Equals(
                record.Request.Project, seat.Project, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                record.Request.Origin?.Lane, seat.Lane, StringComparison.OrdinalIgnoreCase)
            && !builds.ListRequestRows(record.Id).Any(row => string.Equals(
                row.Origin?.Lane, seat.Lane, StringComparison.OrdinalIgnoreCase)))
        {
            throw BuildService.NotFound(
                id, ConductorMessages.Text(
                    "build.not.found#part.scope.route", ("project", seat.Project)));
        }

        return (seat, record);
    }

    private void StampLaneRead(LaneSeat seat, BuildJobRecord job)
    {
        if (job.Status != BuildJobStatus.Done)
        {
            return;
        }

        var requesters = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(job.Request.DispatchId))
        {
            requesters.Add(job.Request.DispatchId);
        }
        try
        {
            foreach (var row in builds.ListRequestRows(job.Id))
            {
                if (!string.IsNullOrWhiteSpace(row.DispatchId))
                {
                    requesters.Add(row.DispatchId);
                }
            }

            if (requesters.Count == 0)
            {
                return;
            }

            // A read claims a reading AGENT: only the seat's own open ledger
            // entry one of the build's requesters may be stamped.
            var readers = ledger.ListOpen()
                .Where(e => string.Equals(e.Project, seat.Project,
                       StringComparison.OrdinalIgnoreCase)
                    && string.Equals(e.Lane, seat.Lane,
                       StringComparison.OrdinalIgnoreCase)
                    && requesters.Contains(e.DispatchId))
                .Select(e => e.DispatchId)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // MORE THAN ONE READER: select none, and SAY why. A read launched
            // in one dispatch's wake is not that dispatch's reading — choosing a
            // recipient by timing, order or ledger shape is the refused guess
            // the turn-wait invitation just removed.
            string? absence = readers.Count > 1
                ? ConductorMessages.Text(
                    "lane.build.read.ambiguous",
                    ("project", seat.Project), ("lane", seat.Lane),
                    ("count", readers.Count),
                    ("readers", string.Join(", ", readers)))
                : null;
            builds.StampReads(job,
                readers.Select(d => new BuildReadStamp(d, absence)).ToList(),
                "read_build_result");
        }
        catch (Exception error) when (ExpectedFailures.IsExpected(error))
        {
            // A read never fails for a missing attribution, and NEVER with old
            // confidence: every reading requester of THIS human authorisation
            // is marked unmeasured, never measured under it. The human's read
            // is still served — the measurement just stops claiming it.
            builds.MarkReadsUnmeasured(job, requesters,
                ConductorMessages.Text(
                    "lane.build.read.unmeasured",
                    ("error", error.Message)));
        }
    }

    /// <summary>
    /// An unscoped read by its Build Service id — for the Coordinator and the
    /// human, whose confidence follows the USER, never a recorded target.
    /// Never stamps a request: the Coordinator is not an addressable turn holder.
    /// </summary>
    public BuildJobRecord ReadAsCoordinator(string jobId)
    {
        var id = (jobId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            throw ConductorException.Rejected(
                "build.job.required", ConductorMessages.Text(
                    "lane.build.job.required#coordinator"));
        }

        return builds.Get(id) ?? throw BuildService.NotFound(id);
    }

    private LaneSeat RequireSeat(LaneRoute route)
    {
        var project = (route.Project ?? string.Empty).Trim();
        var slot = (route.Slot ?? string.Empty).Trim();
        if (project.Length == 0 || slot.Length == 0)
        {
            throw ConductorException.Rejected(
                "build.lane.route.required",
                ConductorMessages.Text("lane.build.route.required"));
        }

        var config = laneSeats.Load();
        var seat = config.Find(project, slot);
        if (seat is null)
        {
            throw ConductorException.Rejected(
                "build.lane.unresolved",
                ConductorMessages.Text(
                    "lane.build.unresolved",
                    ("project", project), ("slot", slot),
                    ("evidence", config.FileEvidence)));
        }

        if (seat.IsDisabled)
        {
            throw ConductorException.Rejected(
                "build.lane.disabled", ConductorMessages.Text(
                    "lane.build.disabled",
                    ("project", project), ("slot", slot)));
        }

        return seat;
    }

    public sealed record LaneWorkTarget(
        LaneSeat Seat,
        string Tree,
        string? TaskRef,
        PhaseArea? Area);

    private sealed record LaneTarget(
        LaneSeat Seat,
        PhaseDetail Phase,
        string App,
        IReadOnlyList<TurnLedgerEntry> Matching,
        string Tree);
}
