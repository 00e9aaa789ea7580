using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// Turn rows of <paramref name="coordinator"/> across every lane: the roster rows behind
    /// <paramref name="views"/> enriched with their ledger entries, plus the ledger-only rows the
    /// roster did not return, cut to the coordinator's resolved session.
    /// </summary>
    IReadOnlyList<TurnView> CoordinatorRowsInAllLanes(
        string coordinator, IReadOnlyList<TurnView> views, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        var roster = TurnRosterLedger.Enrich(views, _ledger.FindMany(views.Select(v => v.Id)), peers, rosterWarnings);
        return FilterByCoordinator(roster.Concat(
                    LedgerOnlyRows(_ledger.ListOpen(), views, peers, rosterWarnings)).ToArray(),
                TurnCoordinatorGate.BareAddress(coordinator), peers, rosterWarnings)
            .Rows;
    }

    /// <summary>
    /// The open ledger rows the roster read did not return: turns still awaiting their build job,
    /// then turns still awaiting their birth, both read at one instant.
    /// </summary>
    IReadOnlyList<TurnView> LedgerOnlyRows(
        IReadOnlyList<TurnLedgerEntry> open, IReadOnlyList<TurnView> roster,
        IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings)
    {
        var now = _clock.GetUtcNow();
        var awaitingBuild = TurnRosterLedger.AwaitingBuild(open, roster, ReadBuildState, peers, rosterWarnings, now);
        var awaitingBirth = TurnRosterLedger.AwaitingBirth(open, roster, peers, rosterWarnings, now);
        var rows = new TurnView[awaitingBuild.Count + awaitingBirth.Count];
        var index = 0;
        foreach (var row in awaitingBuild) rows[index++] = row;
        foreach (var row in awaitingBirth) rows[index++] = row;
        return rows;
    }

    /// <summary>
    /// Joins every row whose ledger entry names a coordinator session against the ledger's unread
    /// return signals in one read; the rows come back unchanged when none does.
    /// </summary>
    IReadOnlyList<TurnView> WithReturnSignals(
        IReadOnlyList<TurnView> rows, IReadOnlyDictionary<string, TurnLedgerEntry> entries)
    {
        var held = rows.Select(view => entries.GetValueOrDefault(view.Id)?.DispatchId)
            .OfType<string>().ToList();
        if (held.Count == 0) return rows;

        var unread = _ledger.ListUnreadReturnSignals(held);
        return rows
            .Select(view =>
            {
                var entry = entries.GetValueOrDefault(view.Id);
                return view with
                {
                    ReturnSignals = entry?.DispatchId != null
                        ? ReadReturnSignalStatus(unread, entry.DispatchId)
                        : null,
                };
            })
            .ToList();
    }

    /// <summary>
    /// The lane's build for a turn: the first ordinary build job of the turn's dispatch other than
    /// the turn's own birth build. Null without a dispatch id or without such a job; an unreadable
    /// build store is reported on the row instead of thrown.
    /// </summary>
    TurnLaneBuild MeasureLaneBuild(TurnLedgerEntry entry)
    {
        if (entry is null || string.IsNullOrWhiteSpace(entry.DispatchId)) return null;

        BuildJobRecord job;
        try
        {
            job = _buildService.FindByDispatch(entry.DispatchId)
                .FirstOrDefault(j => !string.Equals(j.Id, entry.BuildJobId, StringComparison.Ordinal)
                    && j.Kind == BuildMeasurementKind.Normal);
        }
        catch (Exception failure) when (ExpectedFailures.IsExpected(failure))
        {
            return new TurnLaneBuild(null, null, null, null, null, null, null,
                ConductorMessages.Text("turn.lane.build#store.unreadable", ("error", failure.Message)));
        }

        return job is not null
            ? TurnLaneBuild.Of(job, entry.DispatchId, _buildService.FindRead)
            : null;
    }

    /// <summary>
    /// Cuts enriched rows to the coordinator's resolved session; a failed identity resolution
    /// throws, an unresolved session yields no rows.
    /// </summary>
    static (IReadOnlyList<TurnView> Rows, CodedText EvidenceText, string SessionId) FilterByCoordinator(
        IReadOnlyList<TurnView> enriched, string coordinatorName, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        var verdict = TurnCoordinatorGate.ResolveCoordinatorIdentity(coordinatorName, peers, rosterWarnings);
        if (verdict.Failure is { } failure) throw failure.ToException();

        if (verdict.SessionId is null) return (Array.Empty<TurnView>(), verdict.EvidenceText, null);

        var rows = enriched
            .Where(v => string.Equals(v.CoordinatorSessionId, verdict.SessionId, StringComparison.Ordinal))
            .ToList();
        return (rows, verdict.EvidenceText, verdict.SessionId);
    }

    /// <summary>
    /// One turn's facts, read live: its roster row enriched with its ledger entry, its coordinator
    /// reading, its birth build state and, while it awaits its coordinator, the lane's build.
    /// An id neither the roster nor the ledger knows is not found, unless the roster read carried
    /// warnings; then the reply carries those warnings instead of claiming an absence.
    /// </summary>
    public async Task<TurnDetailReport> GetTurnAsync(string turnId, CancellationToken ct = default)
    {
        var id = (turnId ?? "").Trim();
        if (id.Length == 0) throw TurnErrors.IdRequired();

        var (roster, peers, rosterWarnings, liveIds) = await _sessionHost.ReadRosterCodedAsync(true, ct, true);
        var rosterText = rosterWarnings.Select(warning => warning.Text).ToList();
        var rosterParts = rosterWarnings.Count > 0
            ? rosterWarnings.Select(warning => warning.Part("warnings", null)).ToList()
            : null;

        var our = roster.Where(view => string.Equals(view.Id, id, StringComparison.Ordinal)).ToList();
        var entries = _ledger.FindMany(new[] { id });
        var enriched = TurnRosterLedger.Enrich(our, entries, peers, rosterText).FirstOrDefault();
        var entry = entries.GetValueOrDefault(id);

        // Neither the roster nor the ledger knows the id. With a clean roster read that is a
        // definite absence; a roster read with warnings cannot claim it, so the reply carries them.
        IReadOnlyList<string> warnings = rosterText.Count > 0 ? rosterText : null;
        if (enriched is null && entry is null)
        {
            if (rosterText.Count == 0)
                throw TurnErrors.NotFound(id,
                    ConductorMessages.Text("turn.not.found#part.where.both"),
                    ConductorMessages.Text("turn.not.found#part.detail.pruned.detail"));

            return new TurnDetailReport(
                TurnId: id,
                Project: null,
                TaskRef: null,
                TaskNumber: null,
                PhaseNumber: null,
                Intent: null,
                Lane: null,
                Target: null,
                CoordinatorAddress: null,
                CoordinatorLiveness: null,
                CounterpartAddress: null,
                ExecutionProfile: null,
                Model: null,
                Effort: null,
                ProfileSource: null,
                ProfileEvidence: null,
                SessionId: null,
                SessionName: null,
                Worktree: null,
                CreatedAt: null,
                ClosedAt: null,
                RosterPresent: false,
                Standing: null,
                Evidence: null,
                HostAlive: null,
                StartedAt: null,
                AgeHours: null,
                TranscriptBytes: null,
                RosterMeasured: false,
                Warnings: warnings,
                CoordinatorSessionId: null,
                CoordinatorCurrentName: null,
                DispatchId: null,
                Birth: null,
                Build: null,
                ClosedBy: null,
                CloseArm: null,
                IssueRef: null,
                IssueWorkOrdinal: null,
                IssueWorkStage: null,
                LaneBuild: null,
                EvidenceCode: null,
                EvidenceParams: null,
                EvidenceParts: null,
                WarningParts: rosterParts);
        }

        // The session is present when the roster shows the turn or the fleet still holds its
        // target; without a target, a clean roster read decides.
        var address = string.IsNullOrWhiteSpace(entry?.CoordinatorAddress) ? null : entry.CoordinatorAddress;
        var sessionHere = enriched is not null
            || (entry?.Target is { Length: > 0 } target ? liveIds.Contains(target) : rosterText.Count == 0);
        var coordinator = address is null
            ? null
            : TurnCoordinatorGate.MeasureCoordinator(address, entry?.CoordinatorSessionId, peers, rosterText);

        // The turn's birth build, read from its stamped job id.
        var birthBuild = ReadBuildState(entry?.BuildJobId);
        var awaitingBuild = enriched is null && entry is { ClosedAt: null, BirthOutcome: "awaiting-build" };
        var awaitingBirth = enriched is null && entry is { ClosedAt: null, BirthOutcome: "pending" };

        // A turn the roster does not show but the ledger holds open reads its awaiting evidence.
        var evidence = enriched is null
            ? awaitingBuild ? TurnRosterLedger.AwaitingBuildEvidenceCoded(birthBuild)
            : awaitingBirth ? TurnRosterLedger.AwaitingBirthEvidenceCoded
            : null
            : null;

        return new TurnDetailReport(
            TurnId: entry?.TurnId ?? enriched?.Id ?? id,
            Project: entry?.Project,
            TaskRef: entry?.TaskRef,
            TaskNumber: entry?.TaskNumber,
            PhaseNumber: entry?.PhaseNumber,
            Intent: entry?.Intent,
            Lane: entry?.Lane ?? enriched?.Lane,
            Target: entry?.Target ?? enriched?.Target,
            CoordinatorAddress: address,
            CoordinatorLiveness: coordinator?.Liveness,
            CounterpartAddress: entry?.CounterpartAddress,
            ExecutionProfile: entry?.ExecutionProfile,
            Model: entry?.Model,
            Effort: entry?.Effort,
            ProfileSource: entry?.ProfileSource,
            ProfileEvidence: entry?.ProfileEvidence,
            SessionId: enriched?.SessionId ?? entry?.SessionId,
            SessionName: entry?.SessionName,
            Worktree: enriched?.Worktree ?? entry?.WorktreePath,
            CreatedAt: entry?.CreatedAt,
            ClosedAt: entry?.ClosedAt,
            RosterPresent: enriched is not null,
            Standing: enriched?.Standing
                ?? (awaitingBuild ? "awaiting-build" : awaitingBirth ? "awaiting-birth" : null),
            Evidence: enriched?.Evidence ?? evidence?.Text.Text,
            HostAlive: enriched?.HostAlive,
            StartedAt: enriched?.StartedAt,
            AgeHours: enriched?.AgeHours,
            TranscriptBytes: enriched?.TranscriptBytes,
            RosterMeasured: sessionHere,
            Warnings: warnings,
            CoordinatorSessionId: entry?.CoordinatorSessionId,
            CoordinatorCurrentName: coordinator?.CurrentName,
            DispatchId: entry?.DispatchId,
            Birth: entry is null ? null : BirthOf(entry),
            Build: birthBuild,
            ClosedBy: entry?.ClosedBy,
            CloseArm: entry?.CloseArm,
            IssueRef: entry?.IssueRef,
            IssueWorkOrdinal: entry?.IssueWorkOrdinal,
            IssueWorkStage: entry?.IssueWorkStage,
            LaneBuild: enriched?.Standing == "awaiting-coordinator" ? MeasureLaneBuild(entry) : null,
            EvidenceCode: enriched?.EvidenceCode ?? evidence?.Text.Code,
            EvidenceParams: enriched is null ? evidence?.Text.Params : enriched.EvidenceParams,
            EvidenceParts: enriched is null ? evidence?.Parts : enriched.EvidenceParts,
            WarningParts: rosterParts);
    }

    TurnBuildState? ReadBuildState(string? jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return null;

        try
        {
            var job = _buildService.Get(jobId);
            return job is not null
                ? new TurnBuildState(jobId, job.Status, job.QueuePosition, job.StartedAt, job.Outcome, null, null, null)
                : TurnBuildState.Unread(jobId, CodedText.Of(
                    "turn.build.state.missing",
                    ConductorMessages.Text("turn.build.state#missing")));
        }
        catch (Exception failure) when (ExpectedFailures.IsExpected(failure))
        {
            return TurnBuildState.Unread(jobId, CodedText.Of("turn.build.state.unreadable",
                ConductorMessages.Text("turn.build.state#unreadable", ("error", failure.Message)),
                ("error", failure.Message)));
        }
    }

    /// <summary>
    /// Sweeps every open turn whose host is alive. A turn not at idle standing only reports a
    /// terminal run phase as a warning and stays open; an idle turn is measured against the close
    /// exemption and, when an arm applies and its ledger row is still open, closed with the sweep's
    /// stamp. A row that fails is reported and left open.
    /// </summary>
    public async Task<TurnSweepReport> SweepFinishedTurnsAsync(CancellationToken ct = default)
    {
        var (roster, _, warnings, _) = await _sessionHost.ReadRosterAsync(false, ct);
        var open = _ledger.ListOpen();

        var closed = new List<string>();
        var warned = new List<string>();
        var failed = new List<string>();
        foreach (var view in roster)
        {
            if (!view.HostAlive) continue;

            if (open.FirstOrDefault(candidate => string.Equals(candidate.TurnId, view.Id, StringComparison.Ordinal))
                    is not { } entry)
                continue;

            try
            {
                // A turn that is not idle is never closed here; a terminal run phase read through
                // its recorded executor is reported as a warning.
                if (!TurnCloseExemption.IdleStanding(view.Standing)
                    && await RunningInTerminalPhaseAsync(view, entry, ct) is { } terminalPhase)
                    warned.Add(terminalPhase);

                if (!TurnCloseExemption.IdleStanding(view.Standing))
                    continue;

                var held = TurnCloseExemption.HeldByVerify(
                    entry, open, roster, warnings.Count == 0);

                // One transcript read serves the exemption and the close.
                var transcript = await _sessionHost.LoadTranscriptAsync(
                    view.Id, view.SessionId, view.Cwd, view.Lane, view.Target, ct);
                var exemption = await MeasureCloseExemptionAsync(
                    view, entry, transcript, new TurnSweepGuard(held), ct);
                if (exemption.Arm is null) continue;

                var fresh = _ledger.Find(entry.DispatchId);
                if (fresh is { ClosedAt: null })
                {
                    var (close, applied) = await CloseMeasuredAsync(
                        view, entry, transcript, false, exemption, "conductor-sweep", exemption.Arm!, ct);

                    closed.Add(
                        $"Tur {view.Id} ({entry.Address()}, serit {entry.Lane}, {entry.Intent}) "
                        + (applied
                            ? $"supurmeyle kapatildi -- kol '{exemption.Arm}': {exemption.Detail}."
                            : "kapanisi es zamanli baska bir kapanisla yazildi; supurmenin izi yazilmadi.")
                        + (close.StopFailure is null ? "" : " DURDURMA KOSMADI: " + close.StopFailure + "."));
                }
            }
            catch (Exception e) when (ExpectedFailures.IsExpected(e, ct))
            {
                failed.Add($"Tur {view.Id} ({entry.Address()}) supurulemedi, acik kaldi: {e.GetType().Name}: {e.Message}");
            }
        }

        return new TurnSweepReport(closed, warned, failed, warnings.Count > 0 ? warnings : null);
    }

    /// <summary>
    /// Reads the turn's run phase through its recorded executor and returns a warning when that
    /// phase is terminal; null otherwise.
    /// </summary>
    async Task<string> RunningInTerminalPhaseAsync(
        TurnView view, TurnLedgerEntry entry, CancellationToken ct)
    {
        var (detail, _) = await ReadTurnPhaseAsync(entry, ct);

        return !TurnCloseExemption.IsTerminal(detail)
            ? null
            : ConductorMessages.Text(
                "turn.warning.sweep.running.terminal.phase",
                ("id", view.Id),
                ("address", entry.Address()),
                ("lane", entry.Lane),
                ("status", detail.Status),
                ("standing", view.Standing),
                ("evidence", view.Evidence));
    }
}
