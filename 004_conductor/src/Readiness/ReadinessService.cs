// Hiçbirini sahte iyi / sahte kötü bayrağına indirmiyoruz. Sormadığımız şey
// "unmeasured" olarak söylenir; denediğimizin sonucu olduğu gibi söylenir.
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Pending;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Readiness;

/// <summary>
/// Run the readiness checks. Read-only against every consumer: this answers the
/// question, it never claims or writes.
/// </summary>
public sealed class ReadinessService(
    IOptions<ConductorOptions> options,
    MachineReadiness machineChecks,
    ConductorSettings settings,
    IMachineSettingsStore machine,
    IRunnerPathStore runnerPaths,
    ILaneSeatStore lanes,
    IExecutionProfileStore profiles,
    IModelConfigStore models,
    IProjectRootStore roots,
    IProjectCheckoutStore checkouts,
    AppPathResolver apps,
    IIdentityClient identity,
    ITaskServerClient taskServer,
    ClaudeTargetReader claudeTargets,
    IPhaseAreaReader phaseAreas,
    IPendingSourceClient pending,
    TimeProvider? clock = null,
    IMeasuredEffortSource? efforts = null)
{
    /// <summary>
    /// Past this, an upstream read has stopped being a reading and become a
    /// hang, so the check decides it measured nothing and answers quickly.
    /// </summary>
    public static readonly TimeSpan UpstreamTimeout = GatewayProbe.Timeout;

    /// <summary>The check key of the pending-source probe.</summary>
    public const string PendingEndpointKey = "proje.bekleyenler-ucu";

    private const int PendingProbeLimit = 1;
    private const int AppRefusalSample = 5;

    /// <summary>
    /// Builds the report in a fixed order: machine checks always, then (only for a named project)
    /// the seat ledger, the project checks, the pending endpoint, and the checks that depend on
    /// open phases. The open phases are read once and one OpenPhaseAreas is shared, so the
    /// role-coverage and phase-area checks reuse the same resolutions, choices, app keys and app
    /// refusals. Only failures that ExpectedFailures.IsExpected accepts become unmeasured checks;
    /// anything else propagates out of this method.
    /// </summary>
    public async Task<ReadinessReport> MeasureAsync(string? project, CancellationToken ct)
    {
        // A null, empty or whitespace-only project all become the empty string, so "  " is treated
        // exactly like no project and the trimmed name is used everywhere below.
        var requested = (project ?? string.Empty).Trim();

        var outcome = new List<ReadinessCheck>();
        // Machine checks are added first and are present in every report, with or without a
        // project.
        outcome.AddRange(await machineChecks.MeasureAsync(ct));

        // Without a project the project-specific axes have nothing to measure;
        // saying so beats reporting them as passing.
        if (requested.Length == 0)
        {
            // The report carries a null project here, so a reader can tell "no project asked"
            // apart from a project whose checks all passed.
            return Report(null, outcome);
        }

        // Stays null when the ledger cannot be read; later steps use that null to skip the lane
        // checks while still running the profile checks with seat profiles left out.
        LanesConfig? seats = null;
        try
        {
            // Only expected failures are caught; an unexpected exception from the ledger ends the
            // whole measurement.
            seats = lanes.Load();
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Records the ledger failure once, with the ConductorException code when there is one;
            // the skipped lane and coverage checks below add no separate unmeasured entries of
            // their own.
            outcome.Add(ReadinessCheck.Unmeasured(
                key: "yuva.kayit", scope: "yuva", subject: null,
                failureCode: (ex as ConductorException)?.Code,
                measured: ConductorMessages.Text("turn.readiness.seat#ledger.unmeasured", ("error", ConductorException.Describe(ex))),
                fix: CodedText.Of("turn.readiness.fix.seat.ledger", ConductorMessages.Text("turn.readiness.seat#fix.ledger", ("where", LaneSeatLedger.Home)))).WithError(ex));
        }

        // Checkout, root, branch, app and area-mismatch checks; a checkout-list failure collapses
        // them into a single unmeasured check.
        outcome.AddRange(await ProjectAsync(requested, ct));
        // One check is added here, whether the endpoint answered, was missing or could not be
        // read.
        outcome.Add(await PendingEndpointAsync(requested, ct));

        // Never throws for expected failures: a failed read comes back as an empty set carrying
        // Failure and FailureCoded, which both phase-based checks turn into their own unmeasured
        // result.
        var openPhases = await ReadOpenPhasesAsync(requested, ct);
        // Created once per measurement and handed to both checks below, so its memoized
        // resolutions and cached app refusals are computed at most once; it keeps the caller's
        // token for the upstream calls it makes later.
        var areas = new OpenPhaseAreas(requested, phaseAreas, taskServer, ct);

        // Lane and role-coverage checks need the seat ledger; without it they are omitted rather
        // than guessed.
        if (seats is not null)
        {
            // Lanes is a lazy iterator, so its work runs here when AddRange enumerates it.
            outcome.AddRange(Lanes(requested, seats));
            outcome.Add(await UncoveredRolesAsync(seats, openPhases, areas));
        }

        // Runs whether or not the ledger loaded; it depends only on the open phases and their area
        // resolution.
        outcome.Add(await PhaseAreaResolutionAsync(openPhases, areas));
        // Receives seats possibly null, in which case only the default profile and per-task
        // overrides are checked.
        outcome.AddRange(Profiles(requested, seats));

        return Report(requested, outcome);
    }

    /// <summary>
    /// The timestamp comes from the injected clock when given, otherwise system time; every check,
    /// machine ones included, passes through Redact before it enters the report.
    /// </summary>
    private ReadinessReport Report(string? project, IEnumerable<ReadinessCheck> checks) =>
        new(project, (clock ?? TimeProvider.System).GetUtcNow(), checks.Select(Redact).ToList(), null);

    /// <summary>
    /// A with-expression copy: Measured is run through SecretRedaction, while Params and Parts are
    /// redacted only when present, so a null stays null instead of becoming an empty collection.
    /// </summary>
    private static ReadinessCheck Redact(ReadinessCheck check) =>
        check with
        {
            Measured = SecretRedaction.Apply(check.Measured),
            Params = check.Params is null ? null : ErrorParams.Redacted(check.Params),
            Parts = check.Parts?.Select(p => p.Redacted()).ToList(),
        };

    /// <summary>
    /// Collects every place a profile name is used for this project (the default, per-task
    /// overrides, enabled seats), then emits one check per distinct name listing all the origins
    /// that use it, plus a broken check when no default is set.
    /// </summary>
    private IEnumerable<ReadinessCheck> Profiles(string project, LanesConfig? seats)
    {
        // The same fix text is attached to every profile check this method returns.
        var fix = CodedText.Of(
            "turn.readiness.fix.profile.store",
            ConductorMessages.Text("turn.readiness.profile#fix.store"));

        ExecutionProfileSnapshot snapshot;
        try
        {
            // If the snapshot cannot be taken, nothing else about profiles can be judged, so the
            // method returns a single unmeasured check.
            snapshot = profiles.Snapshot();
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return
            [
                ReadinessCheck.Unmeasured(
                    key: "profil.depo", scope: "profil", subject: null,
                    failureCode: (ex as ConductorException)?.Code,
                    measured: ConductorMessages.Text("turn.readiness.profile#store.unmeasured", ("error", ConductorException.Describe(ex))),
                    fix: fix).WithError(ex)
            ];
        }

        var uses = new List<(string Profile, string Origin)>();
        // A missing default adds no use here; it is reported separately as broken below.
        if (snapshot.DefaultProfile is { } defaultProfile)
        {
            uses.Add((defaultProfile, ProfileOrigins.Default));
        }

        // Only overrides for this project, compared case-insensitively; with TaskNumber 12 and
        // PhaseNumber 3 the origin reads "{OverridePrefix}#12 F3".
        uses.AddRange(snapshot.Overrides
            .Where(o => string.Equals(o.Project, project, StringComparison.OrdinalIgnoreCase))
            .Select(o => (o.Profile, $"{ProfileOrigins.OverridePrefix}#{o.TaskNumber} F{o.PhaseNumber}")));

        if (seats is not null)
        {
            // Disabled seats and seats with a null or empty profile are left out; the profile name
            // is trimmed so " fast" and "fast" group together.
            uses.AddRange(seats.Seats
                .Where(s => !s.IsDisabled && !string.IsNullOrEmpty(s.Profile) &&
                            string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase))
                .Select(s => (s.Profile!.Trim(), ProfileOrigins.SeatPrefix + s.Lane)));
        }

        var checks = new List<ReadinessCheck>();
        // An unset default is broken, but the overrides and seat profiles collected above are
        // still checked.
        if (snapshot.DefaultProfile is null)
        {
            checks.Add(ReadinessCheck.Broken("profil.varsayilan", "profil", null, "turn.profile.unresolved",
                ConductorMessages.Text("turn.readiness.profile#default.unset"), fix));
        }

        // Whether the local model catalog is enabled is read once from machine settings and
        // options and passed to every profile check.
        var localEnabled = LocalModelSettings.Read(machine, options.Value).CatalogEnabled;
        // Grouping ignores case, so "Fast" from the default and "fast" from a seat become one
        // check with both origins; the key keeps the spelling of the first use found.
        checks.AddRange(uses
            .GroupBy(u => u.Profile, StringComparer.OrdinalIgnoreCase)
            .Select(g => ReadinessChecks.Profile(g.Key, g.Select(u => u.Origin).ToList(), snapshot, models, localEnabled, efforts)));
        return checks;
    }

    /// <summary>
    /// Any OperationCanceledException is worded as the upstream timeout, with the seconds in
    /// whole-number format; other exceptions keep ConductorException's description.
    /// </summary>
    private static string Describe(Exception ex) =>
        ex is OperationCanceledException
            ? ConductorMessages.Text("turn.readiness.upstream#part.timeout", ("seconds", UpstreamTimeout.TotalSeconds.ToString("0")))
            : ConductorException.Describe(ex);

    /// <summary>
    /// Used for the upstream reads (pending endpoint and app registry) to attach a coded error
    /// alongside the text description.
    /// </summary>
    private static CodedError Coded(Exception ex) => CodedError.FromFailure(ex, true);

    /// <summary>
    /// Yields checks only for this project's seats, ordered by lane name ignoring case: a disabled
    /// seat yields its seat check and nothing more, while an enabled seat yields a legacy-lane
    /// check when one applies and a launch check only when launch resolution fails. A healthy
    /// enabled seat yields nothing.
    /// </summary>
    private IEnumerable<ReadinessCheck> Lanes(string project, LanesConfig seats)
    {
        var own = seats.Seats
            .Where(s => string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Lane, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A project with no seats gets no lane checks at all; whether its open roles are covered
        // is judged by the role-coverage check.
        if (own.Count == 0)
        {
            yield break;
        }

        // Launch defaults are computed once and only when at least one seat exists.
        var defaults = LaunchDefaults.Of(options.Value, machine, runnerPaths);
        foreach (var seat in own)
        {
            // A disabled seat is reported through the seat check and is not checked for legacy
            // configuration or launch.
            if (seat.IsDisabled)
            {
                yield return ReadinessChecks.Seat(seats, project, seat.Lane, false);
                continue;
            }

            var legacy = ReadinessChecks.LegacyLane(seat);
            if (legacy is not null)
            {
                yield return legacy;
            }

            // Resolves the launch for this lane against the ledger and defaults, passing the
            // Windows install target from the Claude target reader.
            var launch = LaneLaunchResolver.Resolve(defaults, seats, project, seat.Lane, claudeTargets.WindowsInstall);
            if (!launch.Ok)
            {
                yield return ReadinessChecks.Launch(launch, seat.Lane);
            }
        }
    }

    /// <summary>
    /// For each distinct (role, area label) among open phases with a role, asks lane selection
    /// whether any seat would take it. Rows with no open refusal are covered; rows the app gate
    /// refuses are left to the app-refusal list. The result is a warning if anything is refused,
    /// unmeasured if only unmeasured rows remain, otherwise ok.
    /// </summary>
    private async Task<ReadinessCheck> UncoveredRolesAsync(LanesConfig seats, OpenPhaseSet openPhases, OpenPhaseAreas areas)
    {
        var fix = CodedText.Of(
            "turn.readiness.fix.role.coverage",
            ConductorMessages.Text("turn.readiness.role.coverage#fix", ("path", LaneSeatIdentity.OnDemandPath), ("where", LaneSeatLedger.Home)),
            ("path", LaneSeatIdentity.OnDemandPath));

        var project = areas.Project;
        // A failed open-phase read makes the whole coverage check unmeasured.
        var read = openPhases.Failure;
        if (read is not null)
        {
            return openPhases.Unmeasured("yuva.rol-kapsami", "yuva", null, read, fix);
        }

        // ReadOpenPhasesAsync sets Page exactly when Failure is null, so Page is non-null past the
        // check above.
        var page = openPhases.Page!;

        // One row per (role, area) pair: open phases repeat the same pair many
        // times, and each row carries every phase reference behind it.
        var rows = new Dictionary<(string Role, string Label), (OpenPhase First, List<string> Refs)>();
        // Phases without a role are skipped; they cannot be matched to a seat by role.
        foreach (var phase in openPhases.Phases.Where(x => x.Role is not null))
        {
            var choice = areas.ChoiceOf(phase);
            // The label is the area text, or a localized area-plus-choice text when the phase has
            // a recorded choice, so the same area under two different choices forms two rows.
            var key = (phase.Role!, choice is null
                ? phase.Area.ToString()
                : ConductorMessages.Text("turn.readiness.role.coverage#part.choice", ("area", phase.Area), ("choice", choice.AreaKey)));
            // The first phase seen for a key becomes the row's representative; its task and phase
            // numbers drive the choice and resolution used for the whole row.
            if (!rows.TryGetValue(key, out var row))
            {
                rows[key] = row = (phase, []);
            }

            row.Refs.Add(phase.Ref);
        }

        var refused = new List<string>();
        var unmeasured = new List<CodedPart>();
        var report = new List<CodedPart>();
        // Rows are processed ordered by role, then label, both ignoring case, so part order in the
        // report is stable between runs.
        foreach (var ((role, label), (phase, refs)) in rows.OrderBy(o => o.Key.Role, StringComparer.OrdinalIgnoreCase).ThenBy(o => o.Key.Label, StringComparer.OrdinalIgnoreCase))
        {
            var area = phase.Area;
            // Memoized inside areas, so rows sharing an area and choice trigger one resolution
            // call.
            var resolution = await areas.ResolveAsync(phase);
            // App refusals are skipped here and reported once per app from AppRefusalsAsync below,
            // rather than once per role.
            if (PhaseAreaAppRefusal.IsAppRefusal(resolution))
            {
                continue;
            }

            // The reader built here answers from this phase's memoized resolution and ignores its
            // two string arguments.
            var readHome = await HomeReaderAsync(phase);
            // Asks which seats would take a "do" turn for this role and area; the predicate
            // answers (false, null) for every input, the exclusion list is empty, and app keys are
            // read through the cached AppKeysAsync.
            var selection = await TurnLaneCandidates.MeasureAsync(
                project, role, "do", area, seats.Seats, readHome,
                _ => (false, null),
                Array.Empty<string>(), areas.AppKeysAsync, null);
            // Null means some seat would accept the row, so it is covered and contributes nothing
            // to the report.
            var openRefusal = TurnLaneSelector.OpenRefusalText(selection);
            if (openRefusal is null)
            {
                continue;
            }

            // The home is read only when the area names both an app and a scope; otherwise
            // PhaseAreaHome.None is used.
            var home = area.HasApp && area.HasScope
                ? await ReadinessChecks.ReadHomeAsync(area, readHome)
                : PhaseAreaHome.None;
            var real = ReadinessChecks.RealAreaNote(area, home.Home, home.Source);
            // At most five references are shown; with eight behind the row, the first five are
            // listed, "more" becomes ", ...", and refCount still carries 8.
            var roleRefs = refs.Take(5).ToArray();
            var roleLine = ConductorMessages.Text("turn.readiness.role.coverage#part.line",
                ("label", label), ("note", real),
                ("role", role), ("refs", string.Join(", ", roleRefs)), ("more", refs.Count > 5 ? ", ..." : ""));
            var lineChoice = areas.ChoiceOf(phase)?.AreaKey;
            // Subject is "{area} {role}", or "{area} [{choice}] {role}" when a choice is recorded.
            var subject = lineChoice is null ? $"{area} {role}" : $"{area} [{lineChoice}] {role}";
            var rowText = CodedText.Of(
                "turn.readiness.role.coverage.part.row", roleLine,
                ("area", area.ToString()), ("choice", lineChoice),
                ("role", role), ("refs", roleRefs), ("refCount", refs.Count), ("note", real));
            // This "unmeasured" part is used only by the two unmeasured branches below; a refused
            // row builds its own "warnings" parts.
            var part = rowText.Part("unmeasured", subject);

            // When the real area could not be determined the row counts as unmeasured, not
            // refused; its error is the home's coded failure, or a generic
            // turn.phase.area.unmeasured.
            var realFailure = selection.RealAreaFailure;
            if (realFailure is not null)
            {
                var failed = CodedPart.Of("unmeasured", subject,
                    home.FailureCoded ?? new CodedError("turn.phase.area.unmeasured", ErrorParams.Of()),
                    $"{roleLine} [{realFailure}]");
                unmeasured.Add(failed);
                report.AddRange([part, failed]);
                continue;
            }

            // An unowned result with no readable app key names is likewise unmeasured; the error
            // comes from the keys when they carry one, else a generic unread code with an empty
            // source list.
            if (selection.IsUnowned && selection.AppKeys?.Names(project) is null)
            {
                var unread = CodedPart.Of("unmeasured", subject,
                    selection.AppKeys?.FailureCoded ?? CodedError.Of("lane.proposal.app.keys.unread", ("sources", Array.Empty<string>())),
                    $"{roleLine} [{selection.AppKeys?.Failure ?? ConductorMessages.Text("turn.readiness.role.coverage#part.app.keys.unread")}]");
                unmeasured.Add(unread);
                report.AddRange([part, unread]);
                continue;
            }

            // Only reached for a refusal that was actually measured; the row text and the refusal
            // text go into the warning summary and two warning parts.
            refused.Add($"{roleLine}: {openRefusal.Text}");
            report.AddRange([rowText.Part("warnings", subject), openRefusal.Part("warnings", subject)]);
        }

        // Uses the list cached in areas, so PhaseAreaResolutionAsync reports the same refusals
        // without another upstream read.
        foreach (var refusal in await areas.AppRefusalsAsync(openPhases))
        {
            var refusalPart = AppRefusalPart(refusal);
            refused.Add(refusalPart.Text);
            report.Add(refusalPart);
        }

        // The task list is one page: with 50 items returned out of a total of 120 the check only
        // covers the first 50 tasks, and says so.
        var partial = page.Total > page.Items.Count
            ? ConductorMessages.Text("turn.readiness.role.coverage#part.partial", ("shown", page.Items.Count), ("total", page.Total))
            : "";
        // The partial note also appears as a separate "partial" part with no subject, carrying
        // shown and total as parameters.
        if (partial.Length > 0)
        {
            // A second part, not glue appended to the sentence — a joiner word
            // is an English clause wearing the user's locale.
            report.Add(CodedText.Of("turn.readiness.role.coverage.part.partial", partial,
                ("shown", page.Items.Count), ("total", page.Total)).Part("partial", null));
        }

        // Unmeasured row texts are joined with "; " into one localized note that the warning or
        // unmeasured result embeds.
        var note = unmeasured.Count > 0
            ? ConductorMessages.Text("turn.readiness.role.coverage#part.unmeasured", ("items", string.Join("; ", unmeasured.Select(p => p.Text))))
            : "";

        // Refusals take precedence: if any row is refused, the check is a warning even when other
        // rows are unmeasured, and both notes are folded into its text.
        if (refused.Count > 0)
        {
            return ReadinessCheck.Warning(
                    "yuva.rol-kapsami", "yuva", null, null,
                    ConductorMessages.Text("turn.readiness.role.coverage#refused", ("refused", string.Join("; ", refused)), ("unmeasured", note), ("partial", partial)),
                    fix)
                .WithParts(report);
        }

        // Here the first two characters of the note are cut before partial is appended, while the
        // warning branch passes the note whole; the slice needs the localized note to be at least
        // two characters long.
        if (unmeasured.Count > 0)
        {
            return ReadinessCheck.Unmeasured(
                    "yuva.rol-kapsami", "yuva", null, null,
                    note[2..] + partial, fix)
                .WithParts(report);
        }

        // The count is every distinct (role, label) row, including rows skipped as app refusals;
        // the ok result carries no parts.
        return ReadinessCheck.Ok("yuva.rol-kapsami", "yuva", null,
            ConductorMessages.Text("turn.readiness.role.coverage#ok", ("count", rows.Count), ("partial", partial)),
            fix);

        // Local function so it can capture areas; the returned delegate completes synchronously
        // with the home derived from the resolution.
        async Task<Func<string, string, Task<PhaseAreaHome>>> HomeReaderAsync(OpenPhase phase)
        {
            var resolution = await areas.ResolveAsync(phase);
            return (_, _) => Task.FromResult(LaneAreaCoverage.HomeOf(resolution, phase.Area));
        }
    }

    /// <summary>
    /// Probes the pending-work endpoint with a one-item read under its own timeout: success is ok,
    /// a missing endpoint is a warning with code pending.endpoint.missing, and any other expected
    /// failure is unmeasured with a coded error. The missing-endpoint filter is tested first, so
    /// that case never falls into the unmeasured branch.
    /// </summary>
    private async Task<ReadinessCheck> PendingEndpointAsync(string project, CancellationToken ct)
    {
        var fix = CodedText.Of(
            "turn.readiness.fix.agent.ops.publish",
            ConductorMessages.Text("turn.readiness.pending.endpoint#fix"));
        // The linked source still stops on caller cancellation, while CancelAfter bounds this
        // probe alone to UpstreamTimeout; disposal at scope end releases the timer.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(UpstreamTimeout);
        try
        {
            // Only whether the read succeeds matters; the returned items are discarded.
            await pending.ReadAsync(project, PendingProbeLimit, cts.Token);
            return ReadinessCheck.Ok(PendingEndpointKey, "proje", project, ConductorMessages.Text("turn.readiness.pending.endpoint#ok"), fix);
        }
        catch (Exception ex) when (PendingSourceFailure.IsEndpointMissing(ex))
        {
            return ReadinessCheck.Warning(PendingEndpointKey, "proje", project,
                measured: ConductorMessages.Text("turn.readiness.pending.endpoint#missing"),
                failureCode: "pending.endpoint.missing", fix: fix);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, ct))
        {
            return ReadinessCheck.Unmeasured(PendingEndpointKey, "proje", project,
                measured: ConductorMessages.Text("turn.readiness.pending.endpoint#unmeasured", ("error", Describe(ex))),
                failureCode: null, fix: fix)
                .With(Coded(ex));
        }
    }

    /// <summary>
    /// Reads one page of the project's tasks, then the phases of all those tasks in one call,
    /// keeping only non-terminal phases. Both calls share the same timeout; an expected failure
    /// returns an empty set with the description and a coded error instead of throwing.
    /// </summary>
    private async Task<OpenPhaseSet> ReadOpenPhasesAsync(string project, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(UpstreamTimeout);
        try
        {
            var page = await taskServer.ListTasksAsync(null, project, null, null, null, null, null, null, true, cts.Token);
            // The phases come back grouped by task and are paired with the tasks by position in
            // the Zip below, so their order must match the task numbers passed in; Zip stops at
            // the shorter sequence.
            var byTask = await taskServer.ListPhasesOfAsync(page.Items.Select(t => t.Number).ToList(), cts.Token);
            var phases = new List<OpenPhase>();
            foreach (var (task, found) in page.Items.Zip(byTask))
            {
                foreach (var phase in found)
                {
                    // Terminal phases are dropped, so every OpenPhase and every count in
                    // WindowOpenCounts reflects open work only.
                    if (PhaseTerminalStatuses.IsTerminal(phase.Status))
                    {
                        continue;
                    }

                    // The Ref is the task reference (or its number) followed by " F" and the phase
                    // number; a blank role becomes null and others are trimmed; the area combines
                    // the task's app and module with the phase's scope.
                    phases.Add(new OpenPhase(
                        Ref: $"{PhaseTaskContext.RefOrNumber(task.TaskRef, task.Number)} F{phase.Number}",
                        TaskNumber: task.Number,
                        PhaseNumber: phase.Number,
                        Role: string.IsNullOrWhiteSpace(phase.Role) ? null : phase.Role.Trim(),
                        Area: new PhaseCodeArea(task.App, phase.Scope, task.Module)));
                }
            }

            return new OpenPhaseSet(phases, page, null, null);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, ct))
        {
            // An empty phase list with a null page: callers must check Failure before touching
            // Page.
            return new OpenPhaseSet([], null, Describe(ex), CodedError.FromTyped(ex));
        }
    }

    /// <summary>
    /// Words one refused app as a warning part whose subject is the app: with counts it lists
    /// tasks, phases and sample refs, adding ", ..." when more tasks exist than refs shown; without
    /// counts it gives the reason counting failed.
    /// </summary>
    private static CodedPart AppRefusalPart(AppRefusal refusal)
    {
        var count = refusal.Count;
        var text = count is null
            ? ConductorMessages.Text("turn.readiness.app.refused#uncounted",
                ("app", refusal.App), ("failure", refusal.Refusal.Failure), ("reason", refusal.CountFailure))
            : ConductorMessages.Text("turn.readiness.app.refused#counted",
                ("app", refusal.App), ("failure", refusal.Refusal.Failure),
                ("tasks", count.Tasks), ("phases", count.Phases),
                ("refs", string.Join(", ", count.Refs)), ("more", count.Tasks > count.Refs.Count ? ", ..." : ""));
        return CodedPart.Of("warnings", refusal.App, refusal.Refusal.FailureCoded, text);
    }

    /// <summary>
    /// For open phases naming both app and scope, resolves the area and reports unreadable
    /// resolutions as unmeasured, a recorded choice the resolver rejects as a warning, and a
    /// choice-less rejection with an ambiguous code as a warning. Other rejections are not reported
    /// here; app refusals are added once per app at the end.
    /// </summary>
    private static async Task<ReadinessCheck> PhaseAreaResolutionAsync(OpenPhaseSet openPhases, OpenPhaseAreas areas)
    {
        var fix = CodedText.Of(
            "turn.readiness.fix.phase.area.resolution",
            ConductorMessages.Text("turn.readiness.phase.area.resolution#fix"));

        var read = openPhases.Failure;
        if (read is not null)
        {
            // Shares the open-phase failure with the coverage check, here scoped to the project as
            // subject.
            return openPhases.Unmeasured("faz.alan-cozumu", "proje", areas.Project, read, fix);
        }

        var warnings = new List<CodedPart>();
        var unmeasured = new List<CodedPart>();
        // chosen counts phases with a recorded choice even when their resolution turns out
        // unmeasured; measured counts every resolved phase, app refusals included.
        var chosen = 0;
        var measured = 0;
        // Phases missing an app or a scope are left out entirely and count toward neither total.
        foreach (var phase in openPhases.Phases.Where(p => p.Area is { HasApp: true, HasScope: true }))
        {
            var choice = areas.ChoiceOf(phase);
            if (choice is not null)
            {
                chosen++;
            }

            var resolution = await areas.ResolveAsync(phase);
            var subject = $"{phase.Ref} ({phase.Area})";
            if (resolution.Unmeasured)
            {
                unmeasured.Add(CodedPart.Of("unmeasured", subject,
                    resolution.FailureCoded ?? new CodedError("turn.phase.area.unmeasured", ErrorParams.Of()),
                    $"{subject}: {resolution.Failure}"));
                continue;
            }

            measured++;
            // App refusals are counted as measured but reported through AppRefusalsAsync below,
            // once per app.
            if (PhaseAreaAppRefusal.IsAppRefusal(resolution))
            {
                continue;
            }

            // A rejected resolution under a recorded choice means the stored choice no longer
            // resolves; the warning names the choice key, its dispatch id and the rejection code.
            if (choice is not null && resolution.Rejected)
            {
                warnings.Add(CodedPart.Of("warnings", subject,
                    CodedError.Of("turn.readiness.phase.area.choice.invalid",
                        ("choice", choice.AreaKey),
                        ("dispatch", choice.DispatchId),
                        ("code", resolution.Code)),
                    ConductorMessages.Text("turn.readiness.phase.area.resolution#choice.invalid",
                        ("ref", phase.Ref), ("area", phase.Area), ("choice", choice.AreaKey),
                        ("dispatch", choice.DispatchId), ("code", resolution.Code ?? ""))));
            }
            else if (choice is null && resolution.Rejected &&
                     resolution.Code is { } ambiguous && AmbiguousAreaCodes.Contains(ambiguous))
            {
                warnings.Add(CodedPart.Of("warnings", subject,
                    CodedError.Of(
                        "turn.readiness.phase.area.ambiguous",
                        ("code", ambiguous),
                        ("candidates", resolution.Candidates.Select(c => c.Area).ToArray()),
                        ("app", phase.Area.App),
                        ("scope", phase.Area.Scope)),
                    ConductorMessages.Text("turn.readiness.phase.area.resolution#ambiguous",
                        ("ref", phase.Ref), ("area", phase.Area), ("code", ambiguous),
                        ("candidates", resolution.Candidates.Count > 0
                            ? ConductorMessages.Text("turn.readiness.phase.area.resolution#part.candidates",
                                ("candidates", string.Join(", ", resolution.Candidates.Select(c => c.Area))))
                            : ""),
                        ("app", phase.Area.App ?? ""), ("scope", phase.Area.Scope ?? ""))));
            }
        }

        // Same cached refusal list that UncoveredRolesAsync reports from.
        warnings.AddRange((await areas.AppRefusalsAsync(openPhases)).Select(AppRefusalPart));

        var note = unmeasured.Count > 0
            ? ConductorMessages.Text("turn.readiness.phase.area.resolution#part.unmeasured", ("items", string.Join("; ", unmeasured.Select(p => p.Text))))
            : "";

        // Warnings win over unmeasured entries, and the parts list carries both kinds, warnings
        // first.
        if (warnings.Count > 0)
        {
            return ReadinessCheck.Warning(
                    "faz.alan-cozumu", "proje", areas.Project, null,
                    ConductorMessages.Text("turn.readiness.phase.area.resolution#warning",
                        ("warnings", string.Join("; ", warnings.Select(p => p.Text))), ("unmeasured", note)),
                    fix)
                .WithParts([.. warnings, .. unmeasured]);
        }

        // Unlike the coverage check, this unmeasured result carries turn.phase.area.unmeasured as
        // its failure code; the note is sliced by two characters the same way.
        if (unmeasured.Count > 0)
        {
            return ReadinessCheck.Unmeasured(
                    "faz.alan-cozumu", "proje", areas.Project, "turn.phase.area.unmeasured",
                    note[2..], fix)
                .WithParts(unmeasured);
        }

        // Ok reports how many phases were resolved and how many of them had a recorded choice.
        return ReadinessCheck.Ok("faz.alan-cozumu", "proje", areas.Project,
            ConductorMessages.Text("turn.readiness.phase.area.resolution#ok", ("measured", measured), ("chosen", chosen)),
            fix);
    }

    /// <summary>
    /// If the checkout list cannot be read, the method returns that single unmeasured check and
    /// skips every other project check. Otherwise it runs root, checkouts, expected branch (only
    /// with clones), the app checks, and the area mismatches, which reuse the registry read made by
    /// AppsAsync.
    /// </summary>
    private async Task<IReadOnlyList<ReadinessCheck>> ProjectAsync(string project, CancellationToken ct)
    {
        IReadOnlyList<ProjectCheckout> clones;
        try
        {
            clones = checkouts.ListFor(project);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return
            [
                ReadinessCheck.Unmeasured(
                    key: "proje.klonlar", scope: "proje", subject: project,
                    failureCode: (ex as ConductorException)?.Code,
                    measured: ConductorMessages.Text("turn.readiness.checkouts#unmeasured", ("error", ConductorException.Describe(ex))),
                    fix: CheckoutsFix).WithError(ex)
            ];
        }

        var checks = new List<ReadinessCheck>
        {
            Root(project, clones),
            Checkouts(project, clones),
        };
        // With no clones the checkouts check is already broken, so there is no branch to expect.
        if (clones.Count > 0)
        {
            checks.Add(ExpectedBranches(project, clones));
        }

        // The registry and any failure reading it are passed on, so the identity service is asked
        // once for both app and area-mismatch checks.
        var (appChecks, registry, registryFailure, registryCoded) = await AppsAsync(project, ct);
        checks.AddRange(appChecks);
        checks.AddRange(await AreaMismatchesAsync(project, registry, registryFailure, registryCoded, ct));
        return checks;
    }

    /// <summary>
    /// The project's identity and its active apps. One call, one refusal, one
    /// timeout: there is no point checking an app while the registry question
    /// is still unanswered.
    /// </summary>
    private async Task<(IReadOnlyList<ReadinessCheck> Checks, IdentityProjectList? Registry, string? Failure, CodedError? FailureCoded)> AppsAsync(
        string project, CancellationToken ct)
    {
        // The using block confines the timeout to the registry call; the per-app ClassifyAsync
        // calls below use only the caller's token.
        IdentityProjectList registry;
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(UpstreamTimeout);
            try
            {
                registry = await identity.ListProjectsAsync(cts.Token);
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex, ct))
            {
                // This failure text goes both into the check and back to the caller, where it
                // explains why area ownership could not be measured.
                var failure = ConductorMessages.Text("turn.readiness.app#registry.unread", ("reason", Describe(ex)));
                return (
                    [
                        ReadinessCheck.Unmeasured(
                                key: "proje.app", scope: "proje", subject: null,
                                failureCode: (ex as ConductorException)?.Code,
                                measured: ConductorMessages.Text("turn.readiness.app#set.unmeasured", ("failure", failure)),
                                fix: CodedText.Of("turn.readiness.fix.app.gateway", ConductorMessages.Text("turn.readiness.app#fix.gateway")))
                            .WithError(ex)
                    ],
                    null, failure, Coded(ex));
            }
        }

        // Matches the project by slug ignoring case; when it is absent the registry is still
        // returned so the area-mismatch check can measure against it.
        var entry = registry.Items.FirstOrDefault(i => string.Equals(i.Slug, project, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return (
                [
                    ReadinessCheck.Warning("proje.app", "proje", null, null,
                        ConductorMessages.Text("turn.readiness.app#registry.missing", ("project", project)),
                        AppRegistryFix)
                ],
                registry, null, null);
        }

        // Active apps are sorted by slug so app checks appear in a stable order; none active is a
        // warning, not a failure.
        var active = IdentityLifecycle.ActiveApps(entry).OrderBy(a => a.Slug, StringComparer.OrdinalIgnoreCase).ToList();
        if (active.Count == 0)
        {
            return (
                [
                    ReadinessCheck.Warning("proje.app", "proje", null, null,
                        ConductorMessages.Text("turn.readiness.app#registry.empty", ("project", project)),
                        AppRegistryFix)
                ],
                registry, null, null);
        }

        var measured = new List<ReadinessCheck>();
        // Each app is classified on its own; an expected failure for one app becomes that app's
        // unmeasured check and the loop moves on.
        foreach (var app in active)
        {
            try
            {
                var resolution = await apps.ClassifyAsync(project, app.Slug, null, ct);
                measured.Add(ReadinessChecks.App(resolution, app.Slug));
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                measured.Add(ReadinessChecks.AppUnmeasured(app.Slug, ex));
            }
        }

        return (measured, registry, null, null);
    }

    /// <summary>
    /// Compares the project's manifests with the code-area ownership from the registry; when the
    /// registry was unread, ownership is built from the failure text and coded error instead, so
    /// the mismatch result can report that instead of inventing ownership.
    /// </summary>
    private async Task<IReadOnlyList<ReadinessCheck>> AreaMismatchesAsync(
        string project,
        IdentityProjectList? registry,
        string? registryFailure,
        CodedError? registryCoded,
        CancellationToken ct)
    {
        ProjectManifests manifests;
        try
        {
            // A manifest read failure returns a single unmeasured check and no mismatch
            // measurement.
            manifests = await apps.ReadProjectManifestsAsync(project, ct);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return
            [
                ReadinessCheck.Unmeasured(
                    key: "proje.alan-uyusmazligi", scope: "proje", subject: project,
                    failureCode: (ex as ConductorException)?.Code,
                    measured: ConductorMessages.Text("turn.readiness.area.mismatch#manifests.unmeasured", ("error", ConductorException.Describe(ex))),
                    fix: ReadinessChecks.AreaMismatchFix).WithError(ex)
            ];
        }

        // A null registry always pairs with the failure values passed in from AppsAsync.
        var ownership = registry is not null
            ? CodeAreaRegistryScopes.From(registry, project)
            : new CodeAreaRegistryScopes(project, null, registryFailure) { FailureCoded = registryCoded };
        return ReadinessChecks.AreaMismatches(project, CodeAreaMismatches.Measure(manifests, ownership));
    }

    /// <summary>
    /// Every clone a worker can end up in, and the branch it is expected to be
    /// working on.
    /// </summary>
    private static ReadinessCheck ExpectedBranches(string project, IReadOnlyList<ProjectCheckout> clones)
    {
        // This fix text is a fixed string, not a localized message.
        var fix = CodedText.Of(
            "turn.readiness.fix.expected.branch",
            "PUT /project-checkouts/expected-branch {project, path, branch} (COORDINATOR-RUNBOOK H5)");
        // Any clone without an expected branch makes the check a warning listing those paths, also
        // carried as a string array in Params.
        var stale = clones.Where(c => c.ExpectedBranch is null).Select(c => c.Path).ToList();
        if (stale.Count > 0)
        {
            return ReadinessCheck.Warning(
                    "proje.beklenen-dal", "proje", project, "project.checkout.branch.unset",
                    ConductorMessages.Text("turn.readiness.expected.branch#unset", ("paths", string.Join(", ", stale))),
                    fix)
                .WithParams(("paths", stale.ToArray()));
        }

        // Ok text is every clone as "path -> branch", joined with ", ".
        return ReadinessCheck.Ok("proje.beklenen-dal", "proje", project,
            string.Join(", ", clones.Select(c => $"{c.Path} -> {c.ExpectedBranch}")),
            fix);
    }

    private static CodedText CheckoutsFix => CodedText.Of(
        "turn.readiness.fix.checkouts",
        ConductorMessages.Text("turn.readiness.checkouts#fix"));

    private static CodedText AppRegistryFix => CodedText.Of(
        "turn.readiness.fix.app.registry",
        ConductorMessages.Text("turn.readiness.app#fix.registry"));

    /// <summary>
    /// The project root and the worktrees under it. An unregistered root and an
    /// unregistered clone are reported separately: one means the registration
    /// call was never made, the other means a new clone was added afterwards
    /// without being recorded.
    /// </summary>
    private ReadinessCheck Root(string project, IReadOnlyList<ProjectCheckout> clones)
    {
        // Root outcomes: no registered root is broken when there are no clones and a warning when
        // clones exist; a registered root is scanned and any repos found that are not registered
        // clones make a warning. A Rejected ConductorException is broken, other expected failures
        // are unmeasured; the Rejected filter is tested first.
        try
        {
            var root = roots.Find(project);
            if (root is null)
            {
                return clones.Count == 0
                    ? ReadinessCheck.Broken(
                        key: "proje.kok", scope: "proje", subject: project,
                        failureCode: "project.root.not.registered",
                        measured: ConductorMessages.Text("turn.readiness.root#unregistered"),
                        fix: CheckoutsFix)
                    : ReadinessCheck.Warning(
                        key: "proje.kok", scope: "proje", subject: project,
                        failureCode: "project.root.not.registered",
                        measured: ConductorMessages.Text("turn.readiness.root#unregistered.clones", ("count", clones.Count)),
                        fix: CheckoutsFix);
            }

            // Scans the root, with the configured worktree root, for the repositories under it.
            var discovery = ProjectRootScanner.Discover(root.Path, settings.WorktreeRoot());
            // Registered clone paths are compared ignoring case, so a difference in path letter
            // case alone does not mark a repo unregistered.
            var registered = clones.Select(c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unregistered = discovery.Repos.Where(r => !registered.Contains(r)).ToList();

            // A folder root describes its repo count and any exclusions with their reasons; every
            // other kind is described as a single repo at the root path.
            var shape = discovery.Kind switch
            {
                ProjectRootKind.Folder => ConductorMessages.Text("turn.readiness.root#shape.folder",
                    ("path", root.Path),
                    ("count", discovery.Repos.Count),
                    ("excluded", discovery.Excluded.Count > 0
                        ? ConductorMessages.Text("turn.readiness.root#part.excluded",
                            ("count", discovery.Excluded.Count),
                            ("items", string.Join(", ", discovery.Excluded.Select(e => $"{e.Path} ({e.Reason})"))))
                        : "")),
                _ => ConductorMessages.Text("turn.readiness.root#shape.repo", ("path", root.Path)),
            };

            // The refresh fix names the project both in its localized text and as a parameter.
            return unregistered.Count == 0
                ? ReadinessCheck.Ok("proje.kok", "proje", project, shape, CheckoutsFix)
                : ReadinessCheck.Warning(
                    key: "proje.kok", scope: "proje", subject: project,
                    failureCode: null,
                    measured: ConductorMessages.Text("turn.readiness.root#unregistered.repos",
                        ("shape", shape), ("repos", string.Join(", ", unregistered))),
                    fix: CodedText.Of(
                        "turn.readiness.fix.root.refresh",
                        ConductorMessages.Text("turn.readiness.root#fix.refresh", ("project", project)),
                        ("project", project)));
        }
        catch (ConductorException ex) when (ex.Kind == ConductorErrorKind.Rejected)
        {
            return ReadinessCheck.Broken(
                    key: "proje.kok", scope: "proje", subject: project,
                    failureCode: ex.Code,
                    measured: ex.Message, fix: CheckoutsFix)
                .WithError(ex);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // The measurement timed out or failed, and the axis says so rather
            // than going quiet.
            return ReadinessCheck.Unmeasured(
                    key: "proje.kok", scope: "proje", subject: project,
                    failureCode: (ex as ConductorException)?.Code,
                    measured: ConductorMessages.Text("turn.readiness.root#unmeasured", ("error", ConductorException.Describe(ex))), fix: CheckoutsFix)
                .WithError(ex);
        }
    }

    /// <summary>
    /// No clones is broken with the same code and parameters turn dispatch uses for a missing
    /// checkout; otherwise each registered path is checked on disk and any that no longer exists
    /// makes the check broken.
    /// </summary>
    private static ReadinessCheck Checkouts(string project, IReadOnlyList<ProjectCheckout> clones)
    {
        if (clones.Count == 0)
        {
            // No clone at all is terminal for every turn on this project, so it
            // gets the named code turn dispatch uses for the same outcome
            // instead of a free-text "failure": a caller must be able to tell
            // which piece of work this is, not just that a number said no.
            return ReadinessCheck.Broken("proje.klonlar", "proje", project, "app.checkout.unresolved", ConductorMessages.Text("turn.readiness.checkouts#none", ("project", project)), CheckoutsFix)
                with { Params = AppCheckoutResolution.UnresolvedParams("noCheckout", project, null, null, null, null, null) };
        }

        // Uses Directory.Exists on each path, so a path that exists only as a file also counts as
        // gone.
        var gone = clones.Where(c => !Directory.Exists(c.Path)).Select(c => c.Path).ToList();
        return gone.Count == 0
            ? ReadinessCheck.Ok("proje.klonlar", "proje", project, ConductorMessages.Text("turn.readiness.checkouts#ok", ("count", clones.Count), ("paths", string.Join(", ", clones.Select(c => c.Path)))), CheckoutsFix)
            : ReadinessCheck.Broken("proje.klonlar", "proje", project, null, ConductorMessages.Text("turn.readiness.checkouts#gone", ("count", clones.Count), ("gone", gone.Count), ("paths", string.Join(", ", gone))), CheckoutsFix);
    }

    /// <summary>
    /// Open phases of the project's current task window, or why they could not
    /// be read.
    /// </summary>
    private sealed record OpenPhaseSet(
        IReadOnlyList<OpenPhase> Phases,
        TaskListPage? Page,
        string? Failure,
        CodedError? FailureCoded)
    {
        /// <summary>
        /// Builds the unmeasured check for either phase-based check, taking the failure code from
        /// FailureCoded and attaching that coded error when present.
        /// </summary>
        public ReadinessCheck Unmeasured(string key, string scope, string? subject, string readFailure, CodedText fix)
        {
            var check = ReadinessCheck.Unmeasured(key, scope, subject, FailureCoded?.Code,
                ConductorMessages.Text("turn.readiness.open.phases#unmeasured", ("reason", readFailure)),
                fix);
            return FailureCoded is null ? check : check.With(FailureCoded);
        }

        /// <summary>
        /// Maps each distinct task number on the page to its count of open phases, so a task whose
        /// phases are all terminal maps to 0; with no page the map is empty.
        /// </summary>
        public IReadOnlyDictionary<int, int> WindowOpenCounts() =>
            Page is null
                ? new Dictionary<int, int>()
                : Page.Items.Select(t => t.Number).Distinct().ToDictionary(n => n,
                    n => Phases.Count(p => p.TaskNumber == n));
    }

    /// <summary>
    /// One non-terminal phase as read from the task server; Role is null when the phase named none.
    /// </summary>
    private sealed record OpenPhase(
        string Ref,
        int TaskNumber,
        int PhaseNumber,
        string? Role,
        PhaseCodeArea Area);

    /// <summary>Memoized case-insensitively by (app, module, scope) per project.</summary>
    private sealed class OpenPhaseAreas(string project, IPhaseAreaReader service, ITaskServerClient taskServer, CancellationToken ct)
    {
        /// <summary>
        /// Exposes the project this instance was built for, used as subject by the phase-area
        /// check.
        /// </summary>
        public string Project => project;

        /// <summary>
        /// Keyed by the string "{area}|{choice key}" compared ignoring case, so the area text and
        /// choice key together decide reuse.
        /// </summary>
        private readonly Dictionary<string, PhaseAreaResolution> memo = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null choice is stored too, so a phase without a choice is looked up once only.
        /// </summary>
        private readonly Dictionary<(int Task, int Phase), PhaseAreaChoice?> choices = [];
        private ProjectAppKeys? appKeys;
        /// <summary>
        /// Once set, every later call returns this list, whichever window is passed.
        /// </summary>
        private IReadOnlyList<AppRefusal>? appRefusals;

        /// <summary>
        /// Finds apps the area gate refuses among the project's open tasks and counts the open work
        /// behind each. If that fails, retries from the window's phases with a fresh timeout,
        /// returning refusals without counts and the first failure as the reason; if the retry
        /// fails too, an empty list is cached. Any outcome is cached for later calls.
        /// </summary>
        public async Task<IReadOnlyList<AppRefusal>> AppRefusalsAsync(OpenPhaseSet window)
        {
            if (appRefusals is not null)
            {
                return appRefusals;
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(UpstreamTimeout);
            try
            {
                var tasks = await taskServer.ListOpenTasksAsync(project, null, cts.Token);
                var refused = await RefusedAsync(
                    tasks.Select(t => (t.App, t.Module, Owner: t)), cts.Token);
                // Counts are requested per refused group, in group order, and zipped back by
                // position; the window's open counts are supplied as well.
                var counts = await taskServer.CountOpenWorkByGroupAsync(
                    refused.Select(r => r.Owners).ToList<IReadOnlyList<TaskSummary>>(), AppRefusalSample,
                    window.WindowOpenCounts(), cts.Token);
                var measured = refused.Zip(counts)
                    .Select(pair => new AppRefusal(
                        pair.First.App, pair.First.Refusal, pair.Second, CountFailure: null))
                    .ToList();
                return appRefusals = measured;
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex, ct))
            {
                // Described before the retry so the uncounted refusals explain why counting
                // failed.
                var reason = Describe(ex);
                using var retry = CancellationTokenSource.CreateLinkedTokenSource(ct);
                retry.CancelAfter(UpstreamTimeout);
                try
                {
                    var refused = await RefusedAsync(
                        window.Phases.Select(p => (p.Area.App, p.Area.Module, Owner: p)), retry.Token);
                    var uncounted = refused
                        .Select(group => new AppRefusal(group.App, group.Refusal, Count: null, CountFailure: reason))
                        .ToList();
                    return appRefusals = uncounted;
                }
                catch (Exception again) when (ExpectedFailures.IsExpected(again, ct))
                {
                    return appRefusals = Array.Empty<AppRefusal>();
                }
            }
        }

        /// <summary>
        /// The first read fills appKeys and later calls reuse it; because ReadKeysAsync returns a
        /// failure-carrying value for expected errors, a failed read is cached as well.
        /// </summary>
        public async Task<ProjectAppKeys> AppKeysAsync() => appKeys ??= await ReadKeysAsync();

        private async Task<ProjectAppKeys> ReadKeysAsync()
        {
            try
            {
                return await service.ReadAppKeysAsync(project, ct);
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                // A failed read is carried on the keys rather than thrown, so it
                // is not mistaken for "no app is unowned".
                return new ProjectAppKeys(new HashSet<string>(), [ConductorMessages.Text("turn.readiness.app.keys#unmeasured", ("error", ConductorException.Describe(ex)))])
                    { Coded = CodedError.From(ex) };
            }
        }

        /// <summary>
        /// Classifies each distinct (app, module) once and groups the owners of refused apps by
        /// app, ignoring case, ordered by app. Blank apps are skipped and a blank module is sent as
        /// null. For example ("Web", "Core") and ("web", " core ") share one classification call
        /// and one group.
        /// </summary>
        private async Task<List<(string App, PhaseAreaResolution Refusal, List<T> Owners)>> RefusedAsync<T>(
            IEnumerable<(string App, string Module, T Owner)> sources, CancellationToken token)
        {
            var classified = new Dictionary<(string App, string Module), PhaseAreaResolution>();
            var byApp = new Dictionary<string, (PhaseAreaResolution Refusal, List<T> Owners)>(StringComparer.OrdinalIgnoreCase);
            foreach (var (rawApp, rawModule, owner) in sources)
            {
                if (string.IsNullOrWhiteSpace(rawApp))
                {
                    continue;
                }

                var app = rawApp.Trim();
                var module = rawModule?.Trim() ?? "";
                // The cache key is lower-cased, while the app passed to the classifier keeps its
                // trimmed original casing.
                if (!classified.TryGetValue((app.ToLowerInvariant(), module.ToLowerInvariant()), out var reported))
                {
                    classified[(app.ToLowerInvariant(), module.ToLowerInvariant())] = reported =
                        await service.ClassifyAppAsync(project, app, module.Length == 0 ? null : module, token);
                }

                if (reported is not null && PhaseAreaAppRefusal.IsAppRefusal(reported))
                {
                    // The first refusal seen for an app is kept for the group; later owners of
                    // that app only join its owner list.
                    if (!byApp.TryGetValue(app, out var grouped))
                    {
                        byApp[app] = grouped = (reported, []);
                    }

                    grouped.Owners.Add(owner);
                }
            }

            return byApp
                .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                .Select(e => (e.Key, e.Value.Refusal, e.Value.Owners)).ToList();
        }

        /// <summary>
        /// Looks up the recorded area choice for a phase by task and phase number, caching the
        /// answer per pair.
        /// </summary>
        public PhaseAreaChoice? ChoiceOf(OpenPhase phase)
        {
            var key = (phase.TaskNumber, phase.PhaseNumber);
            if (!choices.TryGetValue(key, out var choice))
            {
                choices[key] = choice = service.FindChoice(project, phase.TaskNumber, phase.PhaseNumber);
            }

            return choice;
        }

        /// <summary>
        /// The normal claim-time classification, refusals included. Memoized per
        /// area and choice because most open phases share an (app, module,
        /// scope).
        /// </summary>
        public async Task<PhaseAreaResolution> ResolveAsync(OpenPhase phase)
        {
            // The choice is part of the key, so phases with the same area but different choices
            // resolve separately.
            var choice = ChoiceOf(phase);
            var key = $"{phase.Area}|{choice?.AreaKey}";
            if (memo.TryGetValue(key, out var existing))
            {
                return existing;
            }

            try
            {
                // Without a choice the general area resolution is used; with one, the
                // phase-specific request is sent and its Resolution taken.
                var resolution = choice is null
                    ? await service.ResolveAsync(project, phase.Area.App, phase.Area.Module, phase.Area.Scope, ct)
                    : (await service.ResolveForPhaseAsync(
                        new PhaseAreaRequest(project, phase.TaskNumber, phase.PhaseNumber, phase.Area.App, phase.Area.Module, phase.Area.Scope, null),
                        ct)).Resolution;
                // Successful resolutions are stored so later rows or phases with the same key skip
                // the upstream call.
                return memo[key] = resolution;
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                // The project and worktree checks still measure every other phase;
                // only the resolver for this (app, area) combination could not.
                return memo[key] = PhaseAreaResolution.NotMeasured(
                        ConductorMessages.Text("turn.readiness.phase.area.resolution#failed", ("error", ConductorException.Describe(ex))))
                    with { FailureCoded = CodedError.From(ex) };
            }
        }
    }

    /// <summary>
    /// An app the area gate refuses, with how much open work sits behind it
    /// when that could be counted.
    /// </summary>
    private sealed record AppRefusal(
        string App,
        PhaseAreaResolution Refusal,
        OpenWorkCount? Count,
        string? CountFailure);

    /// <summary>
    /// Rejection codes that count as ambiguity for a phase with no recorded choice; matching is
    /// ordinal, so the code's case must match exactly.
    /// </summary>
    private static readonly HashSet<string> AmbiguousAreaCodes = new(StringComparer.Ordinal)
    {
        "turn.phase.area.shared.ambiguous",
        "turn.phase.area.shared.none",
        "turn.phase.area.module.ambiguous",
    };
}
