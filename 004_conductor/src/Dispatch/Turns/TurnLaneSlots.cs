/*
 * Handles the lane worktree side of dispatching a turn. Most work is handed to
 * PrepareOrchestrator: worktree and app paths, seats, base alignment, lane tree records,
 * preparation and identity refresh. On top of that this class checks seat, area and app readiness
 * and measures candidate lanes. It refuses a "do" turn whose files overlap another open "do" turn.
 * It also resolves the execution profile, checks that the launch is ready and switches at most
 * once to a fallback profile, then writes the lane's MCP, backend env and commit attribution
 * settings. Most members append lines to refreshed and warnings lists the caller supplies.
 * Expected failures usually become warnings, while blocking conditions are thrown as
 * ConductorException.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The lane-worktree ownership half of turn orchestration: lane seats, base alignment, scope
/// mapping, profile resolution, launch readiness and fallback, CLI+profile preparation, and lane
/// configuration writes.
/// </summary>
public sealed class TurnLaneSlots
{
    PrepareOrchestrator prepare;
    ITurnExecutionProfileResolver profileResolver;
    ClaudeAuthProbe authProbe;
    ILocalBackendProbe localBackendProbe;
    DispatchBuildGate buildGate;
    BuildTrees buildTrees;
    IOptions<ConductorOptions> options;
    ITurnSessionDriver driver;
    /// <summary>
    /// Optional dependency. When it is null, ResolvePhaseAreaAsync returns null or throws for a
    /// pinned area, Remove and Record throw, Withdraw returns false, and candidate measurement gets
    /// no app-key loader.
    /// </summary>
    PhaseAreaService areas;
    /// <summary>
    /// Optional. When null, ApplyBackendEnv passes null into LocalModelSettings.ReadOf together
    /// with the configured options.
    /// </summary>
    LocalModelSettings localSettings;
    /// <summary>
    /// Optional. When null, ApplyCommitAttribution writes nothing and returns an empty list.
    /// </summary>
    IMachineSettingsStore machineSettings;
    public TurnLaneSlots(PrepareOrchestrator prepare, ITurnExecutionProfileResolver profileResolver,
        ClaudeAuthProbe authProbe, ILocalBackendProbe localBackendProbe, DispatchBuildGate buildGate,
        BuildTrees buildTrees, IOptions<ConductorOptions> options, ITurnSessionDriver driver,
        PhaseAreaService areas = null, LocalModelSettings local = null, IMachineSettingsStore machine = null)
    {
        this.prepare = prepare;
        this.profileResolver = profileResolver;
        this.authProbe = authProbe;
        this.localBackendProbe = localBackendProbe;
        this.buildGate = buildGate;
        this.buildTrees = buildTrees;
        this.options = options;
        this.driver = driver;
        this.areas = areas;
        localSettings = local;
        machineSettings = machine;
    }

    /// <summary>
    /// Convenience overload that takes project, app and module from the task context. The path
    /// itself is computed by PrepareOrchestrator.
    /// </summary>
    internal string WorktreePath(PhaseTaskContext ctx, string lane)
        => WorktreePath(ctx.Project, ctx.App, ctx.Module, lane);

    internal string WorktreePath(string project, string app, string module, string lane)
        => prepare.LaneWorktreePath(project, app, module, lane);

    internal Task<string> AppPathAsync(PhaseTaskContext ctx, CancellationToken ct)
        => prepare.ResolveAppPathAsync(ctx.Project, ctx.App, ctx.Module, ct);

    internal Task AlignLaneBaseAsync(PhaseTaskContext ctx, string worktreePath, LaneBaseRequest request,
        List<string> refreshed, List<string> warnings, CancellationToken ct)
        => AlignLaneBaseAsync(ctx.Project, ctx.App, ctx.Module, worktreePath, request, refreshed, warnings, ct);

    /// <summary>
    /// Resolves the app path first, because base alignment needs both the lane worktree and the app
    /// checkout. The result's lines and warnings are appended to the caller's lists, not returned.
    /// </summary>
    internal async Task AlignLaneBaseAsync(string project, string app, string module, string worktreePath, LaneBaseRequest request,
        List<string> refreshed, List<string> warnings, CancellationToken ct)
    {
        string appPath = await prepare.ResolveAppPathAsync(project, app, module, ct);
        LaneBaseResult result = await prepare.AlignLaneBaseAsync(worktreePath, appPath, request, ct);
        refreshed.AddRange(result.Lines);
        warnings.AddRange(result.Warnings);
    }

    internal string LaneKeyId(string worktreePath) => prepare.LaneKeyId(worktreePath);
    internal PrepareOrchestrator Prepare => prepare;
    /// <summary>
    /// Passes straight through to PrepareOrchestrator. The action runs in whatever lane-tree
    /// context it sets up for worktreePath.
    /// </summary>
    internal Task<T> RunInLaneTreeAsync<T>(
        string worktreePath,
        Func<Task<T>> action,
        CancellationToken ct)
        => prepare.RunInLaneTreeAsync(worktreePath, action, ct);

    // Ensures the dependencies of every npm package the build plan names and reports each outcome.
    internal async Task EnsureLaneDependenciesAsync(string worktreePath, PhaseArea area,
        List<string> refreshed, List<string> warnings, CancellationToken ct)
    {
        // If the worktree has no build plan, there are no packages to ensure and nothing is
        // reported.
        BuildPlan patterns = buildGate.ResolvePlan(worktreePath, null, area).Plan;
        if (patterns is null) return;
        // Only npm script steps count, and each step's Path is treated as the package. Distinct
        // ignores case, so paths such as "web/app" and "Web/App" install once.
        IEnumerable<string> packages = patterns.Steps
            .Where(s => s.Kind == BuildStepKind.NpmScript)
            .Select(s => s.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (string package in packages)
        {
            // Each package gets its own try block. An expected failure in one package becomes a
            // warning and the loop goes on to the next package. Unexpected exceptions still
            // propagate.
            try
            {
                (BuildLockHash hash, BuildStepResult result) = await buildTrees.EnsureDependenciesAsync(buildGate, worktreePath, package, null, ct);
                // The checks run in order. A missing lock hash gives a warning naming the lock
                // path. A null step result means the existing dependencies were kept. A green run
                // is reported with its action and duration. Any other run is a failure warning.
                if (hash.Hash is null)
                    warnings.Add(ConductorMessages.Text("turn.warning.lane.prepare.dependencies.lock.missing", ("lock", hash.Path), ("package", package)));
                else if (result is null)
                    refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.dependencies#kept", ("package", package)));
                else if (result.Run.Green)
                    refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.dependencies#installed",
                        ("package", package), ("action", hash.Action), ("durationMs", result.DurationMs)));
                else
                    warnings.Add(ConductorMessages.Text("turn.warning.lane.prepare.dependencies.failed", ("package", package), ("failure", Failure(result.Run))));
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                // The exception message is used as the failure detail, in the same warning shape
                // as a failed install run.
                warnings.Add(ConductorMessages.Text("turn.warning.lane.prepare.dependencies.failed",
                    ("package", package), ("failure", ex.Message)));
            }
        }
    }

    /// <summary>
    /// Builds a failure text for a build run: its own description plus the last non-empty output
    /// line. For example, a tail of "npm ERR! a\nnpm ERR! code 1\n" gives Describe() + " -- npm
    /// ERR! code 1".
    /// </summary>
    static string Failure(BuildGateRun run)
    {
        // Empty lines are dropped and entries trimmed, so a trailing newline never makes the last
        // entry blank.
        string[] tail = run.OutputTail.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tail is { Length: >= 1 } ? run.Describe() + " -- " + tail[^1] : run.Describe();
    }

    /// <summary>
    /// Reads the seat configuration once and uses that same snapshot for the dispatch seat check
    /// and the role lookup, so the two cannot disagree.
    /// </summary>
    internal (ReadinessCheck Seat, LaneRole Role) CheckSeat(string project, string lane)
    {
        LanesConfig seats = prepare.LaneSeats();
        return (ReadinessChecks.Seat(seats, project, lane, forDispatch: true), LaneRoleResolver.Resolve(seats, project, lane));
    }

    internal async Task<ReadinessCheck> CheckAreaAsync(string project, string lane, PhaseDetail phase,
        PhaseAreaResolution resolution, CancellationToken ct)
    {
        // A lane with no seat for this project returns null rather than a failed check, so callers
        // must handle null.
        LaneSeat seat = prepare.LaneSeats().Find(project, lane);
        if (seat is null) return null;
        // The phase's code area is its app, scope and module. MeasureLaneCandidatesAsync builds it
        // the same way.
        PhaseCodeArea area = AreaOf(phase);
        return await ReadinessChecks.MeasurePhaseAreaAsync(lane, seat.Areas, area, HomeReader(area, resolution));
    }

    static PhaseCodeArea AreaOf(PhaseDetail phase)
        => new(phase.TaskContext.App, phase.Scope, phase.TaskContext.Module);

    /// <summary>
    /// Computes the home once, up front. The returned reader ignores both of its string arguments
    /// and always yields that same value. A null resolution yields PhaseAreaHome.None.
    /// </summary>
    static Func<string, string, Task<PhaseAreaHome>> HomeReader(PhaseCodeArea area, PhaseAreaResolution resolution)
    {
        PhaseAreaHome home = resolution is null ? PhaseAreaHome.None : LaneAreaCoverage.HomeOf(resolution, area);
        return (_, _) => Task.FromResult(home);
    }

    /// <summary>
    /// Measures candidates for a phase turn. It passes a null kind and the phase's own module, and
    /// builds the area home from the supplied resolution.
    /// </summary>
    internal Task<TurnLaneSelectionInput> MeasureLaneCandidatesAsync(PhaseDetail phase, string intent, string role,
        PhaseAreaResolution resolution, IReadOnlyList<TurnLaneOccupant> occupants,
        IReadOnlyList<TurnWorktreeUse> uses, IReadOnlyList<string> producerLanes, CancellationToken ct)
    {
        PhaseTaskContext ctx = phase.TaskContext;
        PhaseCodeArea area = AreaOf(phase);
        return MeasureCandidatesAsync(ctx.Project, ctx.App, ctx.Module, area, HomeReader(area, resolution),
            intent, role, null, occupants, uses, producerLanes, ct);
    }

    /// <summary>
    /// Issue turns use fixed values: intent "verify", role "analyst", kind "work", no module, an
    /// app-only area with no resolution (so home is None), and no producer lanes.
    /// </summary>
    internal Task<TurnLaneSelectionInput> MeasureIssueLaneCandidatesAsync(string project, string app,
        IReadOnlyList<TurnLaneOccupant> occupants, IReadOnlyList<TurnWorktreeUse> uses, CancellationToken ct)
        => MeasureCandidatesAsync(project, app, null, new(app, null, null), HomeReader(new(app, null, null), null),
            "verify", "analyst", "work", occupants, uses, [], ct);

    /// <summary>
    /// Shared candidate measurement. It prepares a per-seat probe giving occupancy and last use,
    /// then hands the current seat list and that probe to TurnLaneCandidates.
    /// </summary>
    Task<TurnLaneSelectionInput> MeasureCandidatesAsync(string project, string app, string module,
        PhaseCodeArea area, Func<string, string, Task<PhaseAreaHome>> home, string intent, string role, string kind,
        IReadOnlyList<TurnLaneOccupant> occupants, IReadOnlyList<TurnWorktreeUse> uses,
        IReadOnlyList<string> producerLanes, CancellationToken ct)
    {
        // Keys uses by normalized worktree path, ignoring case, and keeps the latest LastAt for
        // each. Two uses of one path that differ only in case collapse to one entry holding the
        // newer time.
        Dictionary<string, DateTimeOffset> lastUse = uses
            .GroupBy(u => TurnWorktreeKey.Normalize(u.WorktreePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Max(u => u.LastAt), StringComparer.OrdinalIgnoreCase);
        return TurnLaneCandidates.MeasureAsync(project, role, intent, area, prepare.LaneSeats().Seats, home,
            seat =>
            {
                // The seat's worktree path is built from this turn's project, app and module.
                // Occupancy and last use are therefore read for the worktree this turn would use
                // on that lane.
                string worktreePath = WorktreePath(project, app, module, seat.Lane);
                // A seat counts as occupied when any occupant is in its worktree. Last use is null
                // when no recorded use matches the normalized path.
                return (TurnLaneOccupancy.In(occupants, worktreePath).Count > 0,
                    lastUse.TryGetValue(TurnWorktreeKey.Normalize(worktreePath), out DateTimeOffset at) ? at : null);
            }, producerLanes, areas is null ? null : () => areas.ReadAppKeysAsync(project, ct), kind);
    }

    /// <summary>
    /// Passes straight through to PrepareOrchestrator. Whether a seat is open is decided there.
    /// </summary>
    internal bool OpenSeat(LaneSeat seat) => prepare.OpenLaneSeat(seat);

    internal async Task<PhaseAreaDecision> ResolvePhaseAreaAsync(PhaseDetail phase, int phaseNumber, string given,
        CancellationToken ct)
    {
        // Without an area resolver, a phase with no given area resolves to null. A given area
        // throws instead, per the rule noted below.
        if (areas is null)
        {
            if (!string.IsNullOrWhiteSpace(given))
                // A pinned area must never be discarded silently.
                throw ConductorException.Instrument("turn.phase.area.unmeasured",
                    ConductorMessages.Text("turn.phase.area.unmeasured#resolver.missing.given", ("area", given.Trim())));
            return null;
        }
        // The request combines the task context, the phase number, the scope and the caller's
        // given area. PhaseAreaRequestOf builds the same request for the record and withdraw
        // calls.
        return await areas.ResolveForPhaseAsync(PhaseAreaRequestOf(phase, phaseNumber, given), ct);
    }

    internal static PhaseAreaRequest PhaseAreaRequestOf(PhaseDetail phase, int phaseNumber, string given)
        => new(phase.TaskContext.Project, phase.TaskContext.TaskNumber, phaseNumber,
            phase.TaskContext.App, phase.TaskContext.Module, phase.Scope, given);

    /// <summary>
    /// Unlike WithdrawAreaChoice, removal cannot degrade quietly. Without a resolver it throws the
    /// same unmeasured-area error as a pinned area.
    /// </summary>
    internal PhaseAreaChoice RemoveAreaChoice(string project, int taskNumber, int phaseNumber,
        string removedBy, DateTimeOffset at)
    {
        if (areas is null)
            throw ConductorException.Instrument("turn.phase.area.unmeasured",
                ConductorMessages.Text("turn.phase.area.unmeasured#resolver.missing", default));
        return areas.RemoveChoice(project, taskNumber, phaseNumber, removedBy, at);
    }

    /// <summary>
    /// Returns false, not an error, when no resolver is bound.
    /// </summary>
    internal bool WithdrawAreaChoice(PhaseAreaRequest request, string dispatchId)
        => areas?.WithdrawChoice(request, dispatchId) ?? false;

    /// <summary>
    /// Throws InvalidOperationException rather than a ConductorException when the resolver is
    /// missing, so callers see a different exception type here than from RemoveAreaChoice.
    /// </summary>
    internal PhaseAreaChoice RecordAreaChoice(PhaseAreaRequest request, PendingAreaChoice pending, string dispatchId,
        string chosenBy, DateTimeOffset at)
    {
        if (areas is null)
            throw new InvalidOperationException(ConductorMessages.Text("turn.area.resolver.unbound"));
        return areas.RecordChoice(request, pending, dispatchId, chosenBy, at);
    }

    /// <summary>
    /// Returns null for a blank project or lane without reading seats. Otherwise it returns the
    /// resolved role name.
    /// </summary>
    internal string RoleOf(string project, string lane)
        => string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(lane)
            ? null
            : LaneRoleResolver.Resolve(prepare.LaneSeats(), project, lane).Role;

    /// <summary>
    /// An expected failure while classifying the app becomes an unmeasured readiness check for that
    /// app, not an exception.
    /// </summary>
    internal async Task<ReadinessCheck> CheckAppAsync(string project, string app, string module, CancellationToken ct)
    {
        try
        {
            return ReadinessChecks.App(await prepare.ClassifyAppAsync(project, app, module, ct), app);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return ReadinessChecks.AppUnmeasured(app, ex);
        }
    }

    // Refuses only a genuine overlap: the same checkout and scope paths the incoming turn also
    // owns. Another app's lane, a disjoint package, or files outside both declared scopes is not
    // this turn's business. Actor-independent: overlap is about files, not who owns the other turn.
    internal async Task RequireScopeFreeAsync(PhaseDetail phase, string intent, string worktreePath,
        LaneRole laneRole, IReadOnlyList<TurnLedgerEntry> openTurns, List<string> warnings,
        Func<IReadOnlyList<string>, TurnWaitCommand> waitFor, CancellationToken ct,
        PhaseArea area = null)
    {
        // Only "do" turns are checked. The others compared are open "do" turns in the same project
        // (project match ignores case) on a different worktree. A turn in the same worktree is not
        // compared here.
        if (intent != "do") return;
        PhaseTaskContext ctx = phase.TaskContext;
        List<TurnLedgerEntry> others = openTurns
            .Where(t => t.Intent == "do" && string.Equals(t.Project, ctx.Project, StringComparison.OrdinalIgnoreCase)
                && !TurnWorktreeKey.Same(t.WorktreePath, worktreePath))
            .ToList();
        // If no other turn qualifies, nothing is measured.
        if (others.Count == 0) return;

        // The effective work type decides whether a side's scope comes from the scope manifest
        // (code-producing work) or from changed files.
        string workType = EffectiveProfile.WorkType(phase.WorkType, phase.Status, intent);
        // The incoming turn's manifest is read from the repository HEAD (fromRepoHead true).
        // Existing turns are read from their checkout on disk below.
        TreeScope incoming = await MeasureScopeAsync(worktreePath, ctx.Project, ctx.App, ctx.Module, phase.Scope,
            laneRole.Role, true, area, ChangeProduction.ProducesCode(workType), ct);
        // If the incoming scope cannot be measured, one warning is added and the whole check is
        // skipped. An unmeasurable scope never refuses the turn.
        if (incoming.Failure is { } incomingFailure)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.scope.unmeasured#incoming", ("failure", incomingFailure)));
            return;
        }
        foreach (TurnLedgerEntry other in others)
        {
            string label = ConductorMessages.Text("turn.scope.overlap#part.other",
                ("session", other.SessionName), ("lane", other.Lane), ("address", other.Address()));
            // The other turn's scope, role, work type, app and module come from its lane tree
            // record and stamp, not from the ledger entry.
            LaneTree otherTree = prepare.FindLaneTree(other.WorktreePath);
            // An untracked tree, or one without a project or stamp, cannot be measured. It is
            // warned about and skipped.
            if (otherTree?.Project is not { } otherProject || otherTree.Stamp is not { } otherStamp)
            {
                warnings.Add(ConductorMessages.Text("turn.warning.scope.unmeasured#stamp.missing", ("label", label)));
                continue;
            }
            TreeScope existing = await MeasureScopeAsync(other.WorktreePath, otherProject, otherTree.App, otherTree.Module,
                otherStamp.Scope, otherStamp.Role, false, other.Area(), ChangeProduction.ProducesCode(otherStamp.WorkType), ct);
            // A failed measurement of one other turn only warns. The remaining turns are still
            // compared.
            if (existing.Failure is { } failure)
            {
                warnings.Add(ConductorMessages.Text("turn.warning.scope.unmeasured#other", ("label", label), ("failure", failure)));
                continue;
            }
            if (!string.Equals(existing.RepoRoot, incoming.RepoRoot, StringComparison.OrdinalIgnoreCase))
                continue; // a different git database shares no files with this turn, whatever its names say
            // Stops at the first overlap. The error names both scopes and the overlapping part,
            // and carries a wait command for the other dispatch id.
            string overlap = TurnScopeOverlap.Find(incoming.Scope, existing.Scope);
            if (overlap is not null)
                throw TurnErrors.ScopeOverlap(ConductorMessages.Text("turn.scope.overlap#part.incoming",
                    ("lane", laneRole.Lane), ("worktree", worktreePath)), incoming.Scope, label, existing.Scope,
                    overlap, other.DispatchId, waitFor([other.DispatchId]));
        }
    }

    /// <summary>
    /// Holds either a measured repository root and scope with a null Failure, or a Failure text
    /// with null root and scope.
    /// </summary>
    sealed record TreeScope(string RepoRoot, TurnScope Scope, string Failure);

    /// <summary>
    /// A non-null Block means launch is refused. The line lists are returned either way.
    /// </summary>
    sealed record LaunchReadiness(ConductorError Block, IReadOnlyList<string> Refreshed, IReadOnlyList<string> Warnings);

    /// <summary>
    /// Decides how a tree's scope is measured. Non-code work, an area without a record, or no cone
    /// and no area all fall back to changed files. Otherwise the scope manifest is consulted for
    /// the area. A match with a non-empty cone becomes write regions. Without a match, the scope is
    /// either changed files (when coneless by design) or an unregistered or whole-repo scope.
    /// </summary>
    async Task<TreeScope> MeasureScopeAsync(string worktreePath, string project, string app, string module,
        string scope, string role, bool fromRepoHead, PhaseArea area, bool producesCode,
        CancellationToken ct)
    {
        string repoRoot;
        try
        {
            // The repo root comes from the app path, not the worktree, so two lanes of the same
            // repository share a root. RequireScopeFreeAsync compares roots on that basis.
            repoRoot = RepoPaths.Full(WorktreeProvisioner.RepoRootOf(await prepare.ResolveAppPathAsync(project, app, module, ct)));
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return new(null, null, ConductorMessages.Text("turn.warning.scope.unmeasured#part.app.path",
                ("error", ConductorException.Describe(ex))));
        }
        // Work that produces no code is judged only by the files it has actually changed.
        if (!producesCode) return await MeasureChangesAsync(repoRoot, worktreePath, ct);

        string cone = WorktreeScopesFile.ResolveConeScope(scope);
        // An area that is known but has no manifest record is measured by changes, even when a
        // cone exists.
        if (area is { HasRecord: false }) return await MeasureChangesAsync(repoRoot, worktreePath, ct);
        if (cone is null && area is null) return await MeasureChangesAsync(repoRoot, worktreePath, ct);
        string manifestRoot = repoRoot;
        WorktreeScopesFile registry;
        if (fromRepoHead)
        {
            // For the incoming turn, the manifest is the one committed at HEAD. A failed read
            // gives a failure naming the repository at HEAD.
            WorktreeScopesFile.HeadReading reading = await buildGate.ReadHeadManifestAsync(repoRoot, ct);
            if (reading.Failure is { } failure)
                return new(null, null, ConductorMessages.Text("turn.warning.scope.unmeasured#part.manifest",
                    ("source", $"{repoRoot}@HEAD"), ("failure", failure)));
            registry = reading.File;
        }
        else
        {
            // The configured scopes file path is relative. The worktree's copy is preferred when
            // it exists, otherwise the copy at the repository root is used. The same root is later
            // used for the disk tree view.
            string checkout = options.Value.Worktree.ScopesFile;
            if (File.Exists(Path.Combine(worktreePath, checkout))) manifestRoot = worktreePath;
            registry = new WorktreeScopesFile(Path.Combine(manifestRoot, checkout), null);
        }
        WorktreeScopeMatch match;
        // There is no lookup without an area, so match is null. JSON, IO and access errors from
        // the lookup become a failure naming the manifest path.
        try { match = area is null ? null : registry?.Find(area); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            return new(null, null, ConductorMessages.Text("turn.warning.scope.unmeasured#part.manifest",
                ("source", registry.Path), ("failure", ex.Message)));
        }
        IReadOnlyList<string> entryCone = match?.Entry.Cone ?? [];
        // Only a matched entry with at least one cone path yields write regions. Those regions are
        // read against the HEAD commit tree or the disk tree, matching where the manifest came
        // from.
        if (match is not null && entryCone.Count > 0)
        {
            IBuildTreeView tree = fromRepoHead
                ? await buildGate.ReadHeadCommitTreeAsync(repoRoot, ct)
                : new DiskBuildTreeView(manifestRoot, null, null, null, null);
            return new(repoRoot, TurnScope.Of(WorktreeWriteRegions.Of(match, scope, tree)), null);
        }
        // With no area and a cone that is coneless by design, changed files decide the scope.
        if (area is null && WorktreeScopesFile.IsConelessByDesign(cone))
            return await MeasureChangesAsync(repoRoot, worktreePath, ct);
        string appLabel = string.IsNullOrWhiteSpace(app) ? ConductorMessages.Text("turn.scope.overlap#part.app.none") : app;
        // Without an area, the label is app/cone. A blank app is replaced by a fixed placeholder
        // text.
        string label = area?.Describe() ?? $"{appLabel}/{cone}";
        // No manifest match gives an unregistered scope carrying the label. A match whose cone is
        // empty claims the whole repository.
        return new(repoRoot, match is null ? TurnScope.Unregistered(label) : TurnScope.WholeRepo, null);
    }

    /// <summary>
    /// Measures a tree by the paths changed in the worktree relative to the HEAD read from the
    /// repository root. A missing worktree or unreadable HEAD becomes a failure, never an
    /// exception.
    /// </summary>
    async Task<TreeScope> MeasureChangesAsync(string repoRoot, string worktreePath, CancellationToken ct)
    {
        if (!Directory.Exists(worktreePath))
            return new(null, null, ConductorMessages.Text("turn.warning.scope.unmeasured#part.changes",
                ("failure", ConductorMessages.Text("turn.warning.scope.unmeasured#part.changes.tree.missing",
                    ("worktree", worktreePath)))));
        string head = await buildGate.ReadHeadAsync(repoRoot, ct);
        if (head is null)
            return new(null, null, ConductorMessages.Text("turn.warning.scope.unmeasured#part.changes",
                ("failure", ConductorMessages.Text("turn.warning.scope.unmeasured#part.changes.head.unread",
                    ("repoRoot", repoRoot)))));
        (BuildChanges changes, string failure) = await buildGate.ReadChangesAsync(worktreePath, head, null, ct);
        // A null change set means the read failed. The failure text from ReadChangesAsync is
        // wrapped into the result.
        return changes is not null
            ? new(repoRoot, new(TurnScopeKind.Changes, changes.Paths), null)
            : new(null, null, ConductorMessages.Text("turn.warning.scope.unmeasured#part.changes", ("failure", failure)));
    }

    // A local profile needs its backend; a frontier profile needs its CLI logged in, measured once
    // more when preparation did not measure the dispatch target.
    async Task<LaunchReadiness> MeasureReadinessAsync(TurnExecutionProfile profile, LaneLaunch laneLaunch,
        string dispatchTarget, string lane, CliAuthReading prepared, CancellationToken ct)
    {
        List<string> refreshed = [], warnings = [];
        // Local profiles never block here. A backend probe that is not ok only adds a warning.
        if (profile.IsLocal)
        {
            LocalBackendReading reading = await localBackendProbe.ProbeAsync(profile.Model, ct);
            if (reading.Ok)
                refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.launch.local.backend", ("detail", reading.Detail)));
            else
                warnings.Add(ConductorMessages.Text("turn.warning.lane.launch.local.backend", ("detail", reading.Detail)));
            return new(null, refreshed, warnings);
        }
        bool? authenticated = prepared?.Authenticated;
        string detail = prepared?.Detail;
        // An auth reading taken for a different target is discarded with a warning naming both
        // targets, so the check below probes again. Targets are compared ignoring case.
        if (authenticated.HasValue && !string.Equals(prepared.Target, dispatchTarget, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(ConductorMessages.Text("turn.warning.lane.launch.auth.target",
                ("measuredTarget", prepared.Target ?? ConductorMessages.Text("turn.warning.lane.launch.auth.target#part.unknown")),
                ("dispatchTarget", dispatchTarget)));
            authenticated = null;
        }
        // Probing happens only when no usable reading exists. That covers no reading, a reading
        // with unknown authentication, or a discarded one.
        if (!authenticated.HasValue)
        {
            AuthProbeResult probe = await authProbe.ProbeAsync(laneLaunch, ct);
            authenticated = probe.LoggedIn;
            detail = probe.Failure;
        }
        // Only an explicit false blocks launch. The block names the lane and the lane launch
        // target.
        if (authenticated == false)
            return new(ConductorError.Rejected("turn.dispatch.cli.not.authenticated",
                ConductorMessages.Text("turn.dispatch.cli.not.authenticated",
                    ("detail", detail ?? ConductorMessages.Text("turn.dispatch.cli.not.authenticated#part.detail.none")),
                    ("lane", lane), ("target", laneLaunch.Target))), refreshed, warnings);
        // Still unknown after probing: a warning is added if there is a detail, and with no detail
        // the launch passes silently.
        if (!authenticated.HasValue && detail is not null)
            warnings.Add(ConductorMessages.Text("turn.warning.lane.launch.auth.unmeasured", ("detail", detail)));
        return new(null, refreshed, warnings);
    }

    /// <summary>
    /// Returns the profile to launch with. That is the given profile when ready, or the fallback
    /// after one switch. If the profile is blocked and has no usable fallback, it throws the
    /// readiness block.
    /// </summary>
    internal async Task<TurnExecutionProfile> EnsureLaunchReadyAsync(FallbackSite site, TurnExecutionProfile profile,
        CliAuthReading cliAuth, List<string> refreshed, List<string> warnings, CancellationToken ct)
    {
        LaunchReadiness readiness = await MeasureReadinessAsync(profile, site.LaneLaunch, site.DispatchTarget, site.Lane, cliAuth, ct);
        refreshed.AddRange(readiness.Refreshed);
        warnings.AddRange(readiness.Warnings);
        // The original profile's readiness lines stay in the lists even when a fallback replaces
        // it. The fallback's lines are appended after them.
        if (readiness.Block is { } launchBlock)
        {
            // A null switch result means no fallback applies, so the block itself is thrown. A
            // fallback that is also blocked throws inside ReadyFallbackAsync.
            FallbackSwitch fallback = await SwitchToFallbackAsync(site, profile,
                ConductorMessages.Text("turn.warning.lane.launch.fallback#part.reason.prelaunch",
                    ("profile", profile.Describe()), ("block", launchBlock)), ct)
                ?? throw launchBlock.ToException();
            profile = fallback.Profile;
            refreshed.AddRange(fallback.Refreshed);
            warnings.AddRange(fallback.Warnings);
        }
        return profile;
    }

    // A single switch only: a profile without a fallback, or one that already is the fallback, stays.
    internal async Task<FallbackSwitch> SwitchToFallbackAsync(FallbackSite site, TurnExecutionProfile current,
        string reason, CancellationToken ct)
    {
        // Checking IsFallback stops a fallback from chaining to another fallback.
        if (!current.HasFallback || current.IsFallback) return null;
        // The resolver may still return null even when HasFallback is set, and that also means no
        // switch.
        TurnExecutionProfile fallback = await ResolveFallbackAsync(site.ProfileContext, current, reason, ct);
        if (fallback is null) return null;
        return await ReadyFallbackAsync(site, current.Surface, current.IsLocal, fallback, reason, ct);
    }

    /// <summary>
    /// Prepares the lane for the fallback profile and applies its configuration, then checks
    /// readiness. A failure in either phase throws a rejected "fallback failed" error carrying the
    /// reason. On success it returns the fallback with its lines and a warning stating the switch.
    /// </summary>
    internal async Task<FallbackSwitch> ReadyFallbackAsync(FallbackSite site, string currentSurface, bool? currentIsLocal,
        TurnExecutionProfile fallback, string reason, CancellationToken ct)
    {
        List<string> refreshed = [], warnings = [];
        // Stays null when the lane is not re-prepared. Readiness then probes CLI auth afresh
        // instead of reusing a reading.
        CliAuthReading prepared = null;
        try
        {
            // Re-preparing is skipped only when the current tier is known, the surface sets match
            // and the tier is the same. An unknown current tier always re-prepares.
            bool sameLaunch = currentIsLocal is { } wasLocal
                && ExecutionProfileVocabulary.SameSurfaceSet(currentSurface, fallback.Surface)
                && wasLocal == fallback.IsLocal;
            if (!sameLaunch)
            {
                (PrepareReport report, List<string> prepareRefreshed, List<string> prepareWarnings) =
                    await PrepareLaneAsync(site.PrepareTemplate, fallback, ct);
                // Tier labels are "local" or "frontier" to match TierOf. An unknown current tier
                // is shown with a placeholder text.
                string currentTier = currentIsLocal is { } isLocal
                    ? (isLocal ? "local" : "frontier")
                    : ConductorMessages.Text("turn.refreshed.lane.launch.fallback.prepared#part.tier.unknown");
                refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.launch.fallback.prepared",
                    ("currentSurface", currentSurface), ("fallbackSurface", fallback.Surface),
                    ("currentTier", currentTier), ("fallbackTier", TierOf(fallback))));
                refreshed.AddRange(prepareRefreshed);
                warnings.AddRange(prepareWarnings);
                // The auth reading from this preparation is passed to readiness. If its target
                // differs from the dispatch target, readiness discards it and probes again.
                prepared = new CliAuthReading(report.CliAuthenticated, report.CliAuthDetail, report.CliAuthTarget);
            }
            // These three writes happen whether or not the lane was re-prepared, so the worktree's
            // configuration always matches the fallback.
            refreshed.AddRange(ApplyProfileSurface(site.WorktreePath, fallback));
            refreshed.AddRange(ApplyBackendEnv(site.WorktreePath, fallback));
            refreshed.AddRange(ApplyCommitAttribution(site.WorktreePath, fallback));
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Only expected failures are wrapped. The original exception is kept as the inner
            // exception.
            throw ConductorException.Rejected("turn.profile.fallback.failed",
                ConductorMessages.Text("turn.profile.fallback.failed#prepare",
                    ("reason", reason), ("profile", fallback.Describe()), ("error", ConductorException.Describe(ex))),
                ex, null);
        }
        // Readiness uses the lane launch and dispatch target of the site, as in
        // EnsureLaunchReadyAsync.
        LaunchReadiness readiness = await MeasureReadinessAsync(fallback, site.LaneLaunch, site.DispatchTarget, site.Lane, prepared, ct);
        refreshed.AddRange(readiness.Refreshed);
        warnings.AddRange(readiness.Warnings);
        if (readiness.Block is { } block)
            throw ConductorException.Rejected("turn.profile.fallback.failed",
                ConductorMessages.Text("turn.profile.fallback.failed#blocked",
                    ("reason", reason), ("profile", fallback.Describe()), ("block", block)));
        // This path adds only the unload and budget warnings. The resolver-level fallback and
        // loaded-window warnings from AddDispatchWarnings are not repeated.
        warnings.Add(ConductorMessages.Text("turn.warning.lane.launch.fallback",
            ("profile", fallback.Describe()), ("reason", reason)));
        AddUnloadWarnings(fallback, warnings);
        AddBudgetWarning(fallback, warnings);
        return new FallbackSwitch(fallback, refreshed, warnings);
    }

    internal void RequireLaneParent(string project, LaneRole laneRole)
        => prepare.RequireLaneParent(project, laneRole.Lane, laneRole.Role);

    internal void RequireSurface(TurnExecutionProfile profile) => prepare.RequireSurface(profile.Surface);

    /// <summary>
    /// Null for a profile that is not a fallback. Otherwise it is a message naming the profile and
    /// its fallback reason.
    /// </summary>
    internal static string FallbackSlot(TurnExecutionProfile profile)
        => profile.IsFallback
            ? ConductorMessages.Text("turn.message.fallback.reason",
                ("profile", profile.Describe()), ("reason", profile.FallbackReason))
            : null;

    internal static string TierOf(TurnExecutionProfile profile) => profile.IsLocal ? "local" : "frontier";

    /// <summary>
    /// Builds the resolver key from the phase. It carries no local-model reservation;
    /// ResolveProfileAsync adds one with a with-expression.
    /// </summary>
    internal static TurnProfileContext ProfileContextOf(PhaseDetail phase, int phaseNumber, string intent, string lane)
        => new(phase.TaskContext.Project, phase.TaskContext.TaskNumber, phaseNumber, intent, lane,
            phase.WorkType, phase.Scope, phase.Stack, phase.Status, phase.Role);

    /// <summary>
    /// The tier set here reflects the profile used to build the template. PrepareLaneAsync later
    /// overrides ModelTier, Surface and Editors from the profile actually being prepared.
    /// </summary>
    internal static PrepareRequest PrepareTemplateOf(PhaseDetail phase, string lane, string intent,
        TurnExecutionProfile profile)
        => new(phase.TaskContext.Project, phase.TaskContext.App, lane, phase.TaskContext.Module,
            EffectiveProfile.WorkType(phase.WorkType, phase.Status, intent), phase.Scope, phase.Stack,
            TierOf(profile));

    internal async Task<(TurnProfileContext ProfileContext, TurnExecutionProfile Profile)> ResolveProfileAsync(
        PhaseDetail phase, int phaseNumber, string intent, string lane, List<string> warnings,
        CancellationToken ct, LocalModelReservation reservation = null)
    {
        // The with-expression keeps every key field from the phase and attaches the reservation,
        // which may be null.
        TurnProfileContext context = ProfileContextOf(phase, phaseNumber, intent, lane) with { Reservation = reservation };
        return (context, await ResolveProfileAsync(context, warnings, ct));
    }

    // Resolve a turn's profile from a keyed context and keep the dispatch warnings that explain a
    // fallback substitution or a dispatch-owned local window.
    internal async Task<TurnExecutionProfile> ResolveProfileAsync(TurnProfileContext profileContext,
        List<string> warnings, CancellationToken ct)
    {
        // Warnings are appended after resolution, so the list reflects the profile actually
        // returned.
        TurnExecutionProfile profile = await profileResolver.ResolveAsync(profileContext, ct);
        AddDispatchWarnings(profile, warnings);
        return profile;
    }

    /// <summary>
    /// Adds warnings in a fixed order: fallback substitution, a dispatch-loaded local window with
    /// its token size, unloads, then the budget.
    /// </summary>
    internal static void AddDispatchWarnings(TurnExecutionProfile profile, List<string> warnings)
    {
        if (profile.IsFallback)
            warnings.Add(ConductorMessages.Text("turn.warning.lane.profile.fallback",
                ("profile", profile.Describe()), ("reason", profile.FallbackReason)));
        if (profile.LocalWindowSource == "dispatch-loaded")
            warnings.Add(ConductorMessages.Text("turn.warning.lane.profile.loaded",
                ("model", profile.Model), ("window", profile.LoadedContextTokens)));
        AddUnloadWarnings(profile, warnings);
        AddBudgetWarning(profile, warnings);
    }

    // A measured budget is silent and flag-off is exempt; any other local budget is named with
    // its capability and basis.
    internal static void AddBudgetWarning(TurnExecutionProfile profile, List<string> warnings)
    {
        // Frontier profiles and local profiles without a budget record add nothing.
        if (!profile.IsLocal || profile.LocalBudget is not { } budget) return;
        // For example, a budget with basis "flag-off" is silent. A budget that is not measured and
        // has any other basis is warned about, with "-" standing in for a missing capability.
        if (budget.IsMeasured || budget.Basis == "flag-off") return;
        warnings.Add(ConductorMessages.Text("turn.warning.lane.profile.budget#machine",
            ("model", profile.Model), ("capability", budget.Capability ?? "-"), ("basis", budget.Basis)));
    }

    // Names the models unloaded for this profile and every unload that was blocked.
    internal static void AddUnloadWarnings(TurnExecutionProfile profile, List<string> warnings)
    {
        // No unload report means nothing to say.
        LocalUnloadReport report = profile.LocalUnload;
        if (report is null) return;
        // All unloaded models go into one warning, joined with ", ". Each blocked unload gets its
        // own warning.
        if (report.Unloaded.Count > 0)
            warnings.Add(ConductorMessages.Text("turn.warning.lane.profile.unloaded",
                ("model", profile.Model), ("unloaded", string.Join(", ", report.Unloaded))));
        foreach (string warning in report.Warnings)
            warnings.Add(ConductorMessages.Text("turn.warning.lane.profile.unload.blocked",
                ("model", profile.Model), ("detail", warning)));
    }

    // Resolves the fallback for a turn to switch to, or null when there is none. The reason is the
    // observed problem that justifies the switch.
    internal async Task<TurnExecutionProfile> ResolveFallbackAsync(TurnProfileContext context,
        TurnExecutionProfile current, string reason, CancellationToken ct)
    {
        // The resolver's result may be null. It is returned unchanged after the surface check.
        TurnExecutionProfile fallback = await profileResolver.ResolveFallbackAsync(context, current, reason, ct);
        try
        {
            // Only the "sandbox.disabled" code is rewrapped, as a Conflict that names the fallback
            // profile and reason and keeps the original extensions. Any other exception from this
            // check propagates unchanged.
            prepare.RequireSurface(fallback?.Surface);
        }
        catch (ConductorException ex) when (ex.Code == "sandbox.disabled")
        {
            throw ConductorException.Conflict(ex.Code,
                ConductorMessages.Text("sandbox.disabled#fallback",
                    ("disabled", ex.Message), ("profile", fallback.Describe()), ("reason", reason)), ex, ex.Extensions);
        }
        return fallback;
    }

    // Key building for a real-issue turn, in the shapes a real phase produces.
    internal static TurnProfileContext IssueProfileContextOf(string project, string stage, string lane)
        => new(project, null, null, "verify", lane, TurnIssueProfile.WorkTypeOf(stage), null, null, null, "analyst");

    /// <summary>
    /// Issue turns have no phase scope or stack, so both are null. The work type comes from the
    /// issue stage.
    /// </summary>
    internal static PrepareRequest IssuePrepareTemplateOf(string project, string app, string module,
        string lane, string stage, TurnExecutionProfile profile)
        => new(project, app, lane, module, TurnIssueProfile.WorkTypeOf(stage), null, null, TierOf(profile));

    // Both parts of an issue-turn fallback, derived from the lane entry alone: the worktree
    // registry supplies the app. Null when the registry has no entry for the worktree.
    internal (TurnProfileContext ProfileContext, PrepareRequest PrepareTemplate)? IssueFallbackPartsOf(
        TurnLedgerEntry entry, TurnRecordBinding.IssueWork work, TurnExecutionProfile current)
    {
        // The lane entry has no app, so the app and module come from the lane tree record found
        // for its worktree path.
        LaneTree tree = prepare.FindLaneTree(entry.WorktreePath);
        if (tree?.App is null) return null;
        return (IssueProfileContextOf(entry.Project, work.Stage, entry.Lane),
            IssuePrepareTemplateOf(entry.Project, tree.App, tree.Module, entry.Lane, work.Stage, current));
    }

    // Decides whether a lane worktree needs re-preparing before launch.
    internal async Task<bool> NeedsRefreshAsync(string worktreePath, bool refresh,
        ProfileSelector requested, Func<string> previousTurn, List<string> refreshed, CancellationToken ct,
        bool keepDirtyTree = false)
    {
        // A forced refresh returns true without checking the stamp or the tree's cleanliness.
        if (refresh) return true;
        // A stamp mismatch wants a re-prepare, but a re-prepare over a work tree holding the
        // previous turn's answer would bury it.
        ProfileSelector stamped = prepare.FindLaneTree(worktreePath)?.Stamp;
        // A stamp that matches the requested selector means no re-prepare and no note.
        if (TurnLaneStamp.Matches(stamped, requested)) return false;
        // The change text shows the stamped selector and the requested one, joined by " -> ", in
        // the form TurnLaneStamp.Describe produces.
        string change = $"{TurnLaneStamp.Describe(stamped)} -> {TurnLaneStamp.Describe(requested)}";
        string git = Path.Combine(worktreePath, ".git");
        // .git is accepted as either a file or a directory, so a linked worktree counts as a
        // checkout too. Pending changes are only read when a checkout is present.
        if ((File.Exists(git) || Directory.Exists(git))
            && await prepare.PendingChangesAsync(worktreePath, ct) is { Length: > 0 } dirty)
        {
            // With keepDirtyTree, the dirty tree is noted and the method still returns true below.
            // Otherwise it throws, and previousTurn is only evaluated on this throwing path.
            if (keepDirtyTree) refreshed.Add(ConductorMessages.Text("turn.note.resolution#dirty.kept", ("worktree", worktreePath)));
            else throw TurnErrors.LaneDirty(worktreePath, change, dirty, previousTurn());
        }
        refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.stamp.mismatch", ("change", change)));
        return true;
    }

    /// <summary>
    /// Returns the worktree path to launch in, together with the CLI auth reading taken during
    /// preparation. All fields of that reading are null when no preparation ran, so launch
    /// readiness will probe.
    /// </summary>
    internal async Task<(string WorktreePath, CliAuthReading Auth)> PrepareForDispatchAsync(string worktreePath,
        bool refresh, PrepareRequest prepareTemplate, TurnExecutionProfile profile, List<string> refreshed,
        List<string> warnings, CancellationToken ct)
    {
        bool? authenticated = null;
        string authDetail = null;
        string authTarget = null;
        if (refresh)
        {
            (PrepareReport report, List<string> refreshedLines, List<string> warningLines) = await PrepareLaneAsync(prepareTemplate, profile, ct);
            // After a re-prepare, the report's worktree path replaces the given one, and every
            // later step uses it.
            worktreePath = report.WorktreePath;
            refreshed.AddRange(refreshedLines);
            warnings.AddRange(warningLines);
            authenticated = report.CliAuthenticated;
            authDetail = report.CliAuthDetail;
            authTarget = report.CliAuthTarget;
        }
        else
        {
            // A local profile without a refresh still launches, but with a warning that the lane
            // was not re-prepared.
            if (profile.IsLocal)
                warnings.Add(ConductorMessages.Text("turn.warning.lane.prepare.local.unrefreshed"));

            LaneTree record = prepare.FindLaneTree(worktreePath);
            // Matches only a record with a non-empty key id and a revocation time. The identity is
            // then refreshed, and the line shows the revocation time in universal sortable format.
            if (record is { KeyId: { Length: > 0 } keyId, KeyRevokedAt: DateTimeOffset revokedAt })
            {
                refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.identity.revoked",
                    ("keyId", keyId), ("revokedAt", $"{revokedAt:u}")));
                refreshed.AddRange(await RefreshIdentityLinesAsync(worktreePath, profile, ct));
            }
            // A lane with a parent that was never keyed gets its identity refreshed at turn start.
            else if (record is { KeyId: null or "" } && prepare.HasLaneParent(record))
            {
                refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.identity.unminted"));
                refreshed.AddRange(await RefreshIdentityLinesAsync(worktreePath, profile, ct));
            }
        }
        // Checked after either branch, so a missing worktree is rejected whether or not
        // preparation ran.
        if (!Directory.Exists(worktreePath))
            throw ConductorException.Rejected("turn.lane.not.prepared",
                ConductorMessages.Text("turn.lane.not.prepared", ("path", worktreePath)));
        return (worktreePath, new CliAuthReading(authenticated, authDetail, authTarget));
    }

    /// <summary>
    /// Refreshes the lane identity for the profile's surface. A null result becomes the single
    /// fixed no-target line.
    /// </summary>
    async Task<IReadOnlyList<string>> RefreshIdentityLinesAsync(string worktreePath, TurnExecutionProfile profile,
        CancellationToken ct)
    {
        LaneIdentityRefresh result = await prepare.RefreshIdentityAsync(worktreePath,
            profile.Surface, driver.Writers.Profile.ProfileSyncEditor, ct);
        return result?.Lines ?? [LaneIdentityRefresh.NoTargetLine];
    }

    async Task<(PrepareReport Report, List<string> Refreshed, List<string> Warnings)> PrepareLaneAsync(
        PrepareRequest template, TurnExecutionProfile profile, CancellationToken ct)
    {
        List<string> refreshed = [], warnings = [];
        // The profile, not the template, decides the tier and surface. The editors always come
        // from the session driver's profile writer.
        PrepareRequest request = template with
        {
            ModelTier = TierOf(profile),
            Surface = profile.Surface,
            Editors = driver.Writers.Profile.ProfileSyncEditor
        };
        PrepareReport report = await prepare.PrepareAsync(request, ct);
        if (profile.IsLocal)
            refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.local.tier", ("tier", "local")));
        refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.refreshed",
            ("worktree", report.WorktreePath), ("branch", report.Branch)));
        // The unminted message is added before the rejection check below, so it is already in the
        // list if that check throws.
        refreshed.Add(!report.Minted
            ? ConductorMessages.Text("turn.refreshed.lane.prepare.pat#not.minted")
            : ConductorMessages.Text("turn.refreshed.lane.prepare.pat#minted", ("keyId", report.KeyId)));
        if (report.Identity is { } identity)
            refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.git.identity", ("identity", identity.Describe())));
        if (report.SparseDisabled is { Length: > 0 } sparse)
            refreshed.Add(ConductorMessages.Text("turn.refreshed.lane.prepare.sparse", ("sparse", sparse)));
        if (!report.Minted)
        {
            // When no key was minted, the orchestrator decides whether the routed lane is
            // rejected. If it returns, a missing-token warning follows.
            prepare.RejectUnmintedRoutedLane(report.Project, report.Lane, report.Role, report.WorktreePath, report.ReplacedKey);
            warnings.Add(ConductorMessages.Text("turn.warning.lane.prepare.pat.missing"));
        }
        // The whole preparation message becomes a warning when it contains the localized warning
        // marker. The match is ordinal.
        if (report.Message.Contains(ConductorMessages.Text("lane.prepare.message#part.warning.marker"), StringComparison.Ordinal))
            warnings.Add(report.Message); // best-effort step hit a wall
        return (report, refreshed, warnings);
    }

    // Applies the profile's surface to the lane worktree's MCP configuration.
    internal IReadOnlyList<string> ApplyProfileSurface(string worktreePath, TurnExecutionProfile profile)
        => driver.Writers.Mcp.Apply(worktreePath, profile.Surface);

    // The local-model backend's env block for the lane worktree.
    internal IReadOnlyList<string> ApplyBackendEnv(string worktreePath, TurnExecutionProfile profile)
        => driver.Writers.BackendEnv.Apply(worktreePath, profile, LocalModelSettings.ReadOf(localSettings, options.Value));

    // The configured commit-attribution template, resolved through {model}. Empty without a
    // machine settings store.
    internal IReadOnlyList<string> ApplyCommitAttribution(string worktreePath, TurnExecutionProfile profile)
    {
        // Without a machine settings store, no attribution is written at all.
        if (machineSettings is null) return [];
        string configured = CommitAttributionSettings.Read(machineSettings).Template;
        string resolved = PriroTec.Conductor.Settings.CommitAttributionSettings.Fill(configured, profile.Model);
        // When the template cannot be resolved, an empty string is written.
        IReadOnlyList<string> applied = driver.Writers.Attribution.Apply(worktreePath, resolved ?? string.Empty);
        // When Fill returned null, a note naming the {model} placeholder is put before the
        // writer's own lines.
        return resolved is not null ? applied
            : [ConductorMessages.Text("turn.refreshed.commit.attribution#model.unresolved", ("placeholder", "{model}")), .. applied];
    }
}
