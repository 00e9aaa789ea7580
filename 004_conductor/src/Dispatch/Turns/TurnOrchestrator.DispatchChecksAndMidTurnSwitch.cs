using System.Text.Json;
using PriroTec.Conductor.Agents;
using PriroTec.Conductor.Communication;
using PriroTec.Conductor.Communication.Model;
using PriroTec.Conductor.Dispatch.Agents;
using PriroTec.Conductor.Dispatch.Breakdowns;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Presets;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Runtime;
using PriroTec.Conductor.TestFixtures;
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>Fixed prefix of the mid turn blocker note, message catalog key turn.note.execution.blocked.prefix.</summary>
    internal static string MidTurnBlockedNote => ConductorMessages.Text("turn.note.execution.blocked.prefix");

    /// <summary>
    /// Builds the wait command a blocker list resolves to: a typed wait under the return address, the missing-address reason
    /// when no address is known, or the disjoint command when the topology ignores blockers.
    /// </summary>
    private Func<IReadOnlyList<string>, TurnWaitCommand> BlockerWait(string? returnAddress, bool disjointTopology, IReadOnlyList<TurnPeer> peers) =>
        blockers =>
        {
            if (!disjointTopology && !string.IsNullOrWhiteSpace(returnAddress))
            {
                return _waitCommands.ForBlockers(returnAddress, blockers, peers);
            }
            return !disjointTopology
                ? TurnWaitCommandSource.Unresolved(ConductorMessages.Text("turn.wait.reason#part.address.missing"))
                : TurnWaitCommandSource.Disjoint();
        };

    /// <summary>
    /// The lane's ledger counterpart session, kept while it is live in the book. With unread roster warnings the row is
    /// handed back as recorded with a warning; confirmed not live, a warning ships and no counterpart is returned.
    /// </summary>
    private string? ResolveLiveCounterpart(int taskNumber, int phaseNumber, string lane, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings, List<string> warnings)
    {
        var dispatched = _ledger.FindCounterpart(taskNumber, phaseNumber, lane)?.SessionName;
        if (dispatched is null || TurnCoordinatorGate.IsLiveInBook(dispatched, peers))
        {
            return dispatched;
        }
        if (rosterWarnings.Count > 0)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.dispatch.counterpart#unmeasured",
                ("counterpart", dispatched), ("unread", rosterWarnings.Count)));
            return dispatched;
        }
        warnings.Add(ConductorMessages.Text("turn.warning.dispatch.counterpart#not.live", ("counterpart", dispatched)));
        return null;
    }
    /// <summary>
    /// Every check that must pass before a dispatch: the lane seat and its launch, the target app, the phase area and the
    /// resolved profile. A rejected profile becomes a failing check; blocking checks fail the whole call.
    /// </summary>
    private async Task<DispatchReady> RequireDispatchReadyAsync(PhaseDetail phase, int phaseNumber, string? intent,
        string lane, PhaseAreaResolution? area, List<string> warnings,
        CancellationToken ct, LocalModelReservation? reservation = null)
    {
        var ctx = phase.TaskContext;
        var (checks, laneRole, laneLaunch) = await CheckLaneSeatAsync(
            ctx.Project, ctx.App, ctx.Module, lane, ct);
        var areaCheck = await _laneSlots.CheckAreaAsync(ctx.Project, lane, phase, area, ct);
        if (areaCheck is not null)
        {
            checks.Add(areaCheck);
        }
        if (area is not null)
        {
            checks.Add(ReadinessChecks.PhaseAreaResolved(
                new PhaseCodeArea(ctx.App, phase.Scope, ctx.Module), area));
        }
        TurnProfileContext? profileContext = null;
        TurnExecutionProfile? profile = null;
        try
        {
            (profileContext, profile) = await _laneSlots.ResolveProfileAsync(
                phase, phaseNumber, intent, lane, warnings, ct, reservation);
            checks.Add(ReadinessChecks.ResolvedProfile(profile));
        }
        catch (ConductorException ex)
        {
            checks.Add(ReadinessChecks.ProfileRejected(ex));
        }
        RequireReady(ctx.Project, lane, checks, warnings);
        return new DispatchReady(laneRole, profileContext, profile, laneLaunch, area?.Area);
    }

    /// <summary>
    /// The seat's bind check, its launch check and the app check; the lane role and launch come back beside the checks.
    /// </summary>
    private async Task<(List<ReadinessCheck> Checks, LaneRole? Role, LaneLaunch Launch)> CheckLaneSeatAsync(
        string project, string app, string module, string lane, CancellationToken ct)
    {
        var (bindCheck, laneRole) = _laneSlots.CheckSeat(project, lane);
        var laneLaunch = _sessionHost.ResolveLaunch(project, lane);
        var checks = new List<ReadinessCheck>
        {
            bindCheck,
            ReadinessChecks.Launch(laneLaunch, lane),
        };
        checks.Add(await _laneSlots.CheckAppAsync(project, app, module, ct));
        return (checks, laneRole, laneLaunch);
    }

    /// <summary>Any blocking check fails the operation at once; unmeasured and warning checks become warning lines.</summary>
    private static void RequireReady(string project, string lane, IReadOnlyList<ReadinessCheck> checks, List<string> warnings)
    {
        var blocking = checks.Where(c => c.Blocks).ToList();
        if (blocking.Count > 0)
        {
            throw ReadinessErrors.NotReady(project, lane, blocking);
        }

        warnings.AddRange(checks
            .Where(c => c.Result is "unmeasured" or "warning")
            .Select(c => ConductorMessages.Text("turn.warning.dispatch.readiness.item", ("result", c.Result), ("item", c.Describe()))));
    }

    /// <summary>
    /// The coordinator gate's reads for one dispatch: presence, caller, target peer and stale turns of the address. Without a
    /// return address every read is skipped.
    /// </summary>
    private (string? Target, string? Evidence, string? CoordinatorSessionId, IReadOnlyList<string>? StaleTurnConflicts) EvaluateCoordinatorGates(
        string? returnAddress, string? dispatchTarget, string lane, IReadOnlyList<TurnLedgerEntry> openTurns,
        IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings, List<string> warnings)
    {
        string? target = null;
        string? evidence = null;
        string? coordinatorSessionId = null;
        IReadOnlyList<string>? stale = null;
        if (returnAddress is not null)
        {
            var presence = TurnCoordinatorGate.EvaluatePresence(returnAddress, peers, rosterWarnings);
            if (presence.Failure is not null)
            {
                throw presence.Failure.ToException();
            }
            if (presence.Warning is not null)
            {
                warnings.Add(presence.Warning);
            }
            coordinatorSessionId = presence.CoordinatorSessionId;
            if (_callerSessions is not null)
            {
                var callerFailure = TurnCoordinatorGate.EvaluateCaller(returnAddress, _callerSessions.Measure(), peers);
                if (callerFailure is not null)
                {
                    throw callerFailure.ToException();
                }
            }
            var targetVerdict = TurnCoordinatorGate.Evaluate(returnAddress, dispatchTarget, lane, peers, rosterWarnings);
            target = targetVerdict.Target;
            evidence = targetVerdict.Evidence;
            if (targetVerdict.Failure is not null)
            {
                throw targetVerdict.Failure.ToException();
            }
            stale = TurnCoordinatorGate.StaleAddressTurns(returnAddress, coordinatorSessionId, openTurns, peers, rosterWarnings);
        }
        return (target, evidence, coordinatorSessionId, stale);
    }

    /// <summary>
    /// Returns the takeover session of the task lock verdict; null without a return address. A failing verdict throws.
    /// </summary>
    private static string? EvaluateTaskLock(string? returnAddress, string project, int taskNumber, string? coordinatorSessionId,
        IReadOnlyList<TurnLedgerEntry> openTurns, IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings, List<string> warnings)
    {
        if (returnAddress is null)
        {
            return null;
        }
        var verdict = TurnCoordinatorGate.EvaluateTaskLock(project, taskNumber, coordinatorSessionId, openTurns, peers, rosterWarnings);
        if (verdict.Failure is not null)
        {
            throw verdict.Failure.ToException();
        }
        if (verdict.Warning is not null)
        {
            warnings.Add(verdict.Warning);
        }
        return verdict.Takeover;
    }

    /// <summary>Tallies the parsed events: counts per kind, the latest five, the latest problem events and a follow-up query for all problems.</summary>
    private static TurnEventSummary Summarize(string turnId, TurnTranscriptParse parsed)
    {
        var eventCount = parsed.Events.Count;
        var counts = CountByKind(parsed.Events);
        var lastStop = parsed.LastStopReason;
        var latest = parsed.Events.TakeLast(5).ToList();
        var problems = parsed.Events.Where(e => TurnEventKind.Problems.Contains(e.Kind)).ToList();
        var latestProblems = problems.TakeLast(SummaryProblemEvents).ToList();
        var next = $"read_turn_events(turn_id='{turnId}', kinds=['{string.Join("','", TurnEventKind.Problems)}'])";
        return new TurnEventSummary(eventCount, counts, lastStop, latest,
            latestProblems, problems.Count, parsed.RecordCount, parsed.UnparsedLines, next);
    }

    private static IReadOnlyList<TurnEventCount> CountByKind(IReadOnlyList<TurnEvent> events)
    {
        return TurnEventKind.All.Select(k => new TurnEventCount(k, events.Count(e => e.Kind == k))).ToList();
    }

    /// <summary>
    /// Sweeps alive turns awaiting the coordinator whose transcript has content: a turn whose transcript shows an execution
    /// error gets a note line and a mid turn switch; a clean transcript is marked so it is not read again at the same length.
    /// </summary>
    public async Task<IReadOnlyList<string>> SweepExecutionFailuresAsync(TurnExecutionFailureWatch watch, CancellationToken ct = default)
    {
        var (views, _, _, _) = await _sessionHost.ReadRosterAsync(false, ct);
        var notes = new List<string>();
        foreach (var view in views)
        {
            if (!view.HostAlive || view.Standing != "awaiting-coordinator" || view.TranscriptBytes is not > 0)
            {
                continue;
            }
            var entry = _ledger.Find(view.Id);
            if (entry is null || entry.ClosedAt is not null || entry.ExecutionFailure is not null)
            {
                continue;
            }
            // Only a ledger row that still names this view's turn is swept.
            if (!string.Equals(entry.TurnId, view.Id, StringComparison.Ordinal))
            {
                continue;
            }
            // A transcript already read clean at this length is not read again.
            var watchKey = entry.DispatchId + "/" + view.Id;
            if (watch.SeenClean(watchKey, view.TranscriptBytes))
            {
                continue;
            }
            var read = await _sessionHost.LoadTranscriptAsync(view.Id, view.SessionId, view.Cwd, view.Lane, view.Target, ct);
            if (read.Reading.Status != "read" || read.Digest.Unproduced("execution-error") is not null)
            {
                continue;
            }
            if (read.Digest.Events.LastExecutionError is not { } error)
            {
                watch.MarkClean(watchKey, view.TranscriptBytes);
                continue;
            }
            // One switch per turn at a time: a turn already switching is skipped.
            if (!watch.TryBegin(entry.DispatchId))
            {
                continue;
            }
            notes.Add($"Tur {view.Id} ({entry.Address()}, serit {entry.Lane}) " +
                      $"tur ortasinda YURUTULEMEDI: {error.Describe()}. Otomatik gecis kosuldu (fallback varsa ayni seritte " +
                      $"yeniden baslar, yoksa kodlu kayit); sonuc read_turn_birth(dispatch_id='{entry.DispatchId}') ve list_turns " +
                      "execution_failure alaninda.");
            await SwitchMidTurnAsync(entry, view, error, watch, ct);
        }
        return notes;
    }

    /// <summary>
    /// Switches an open turn whose transcript shows an execution error to the lane's fallback profile: stop the turn, ready
    /// the fallback, switch the ledger row, launch and watch the birth. Any failure is recorded on the turn; the watch flag is
    /// released at the end either way.
    /// </summary>
    private async Task SwitchMidTurnAsync(TurnLedgerEntry entry, TurnView view, TurnExecutionError error, TurnExecutionFailureWatch watch, CancellationToken ct)
    {
        try
        {
            var current = CurrentProfileOf(entry);
            var reason = ConductorMessages.Text("turn.execution.failed#part.reason",
                ("profile", current.Describe()), ("error", error.Describe()), ("line", error.Line));
            if (current.IsFallback)
            {
                _ledger.RecordExecutionFailure(entry.DispatchId,
                    "turn.profile.fallback.failed: " + ConductorMessages.Text("turn.profile.fallback.failed#mid.turn",
                        ("reason", entry.FallbackReason), ("error", error.Describe())));
                return;
            }
            var parts = await FallbackPartsAsync(entry, current, ct);
            if (parts is null)
            {
                _ledger.RecordExecutionFailure(entry.DispatchId, "turn.execution.failed: " +
                    ConductorMessages.Text("turn.execution.failed#fallback.parts",
                        ("reason", reason), ("ref", entry.RefOrNumber())));
                return;
            }
            var (context, template) = parts.Value;
            TurnExecutionProfile? fallback;
            try
            {
                fallback = await _laneSlots.ResolveFallbackAsync(context, current, reason, ct);
            }
            catch (ConductorException rejected)
            {
                _ledger.RecordExecutionFailure(entry.DispatchId, rejected.CodedMessage);
                return;
            }
            if (fallback is null)
            {
                _ledger.RecordExecutionFailure(entry.DispatchId, "turn.execution.failed: " +
                    ConductorMessages.Text("turn.execution.failed#no.fallback",
                        ("reason", reason), ("profile", entry.ExecutionProfile ?? "-")));
                return;
            }
            var message = MidTurnFallbackMessage(entry, fallback, reason);
            if (message is null)
            {
                return;
            }
            var setup = _sessionHost.SetupForTurn(view);
            var (stopSwitch, stopFailure) = await _sessionHost.TryRunLegAsync(_sessionHost.Driver.Stop(setup, view.Id), "turn.close.stop.failed", ct);
            if (stopFailure is not null)
            {
                NoteMidTurnBlocker(entry, watch, MidTurnStopBlocker, ConductorMessages.Text("turn.note.execution.blocked#stop", ("id", view.Id), ("failure", stopFailure)), null);
                return;
            }
            var site = new FallbackSite(context, entry.WorktreePath, setup, entry.Target, entry.Lane, template);
            FallbackSwitch switched;
            try
            {
                switched = await _laneSlots.ReadyFallbackAsync(site, entry.Surface,
                    entry.Catalog is null ? null : current.IsLocal,
                    fallback, reason, ct);
            }
            catch (ConductorException rejected)
            {
                _ledger.RecordExecutionFailure(entry.DispatchId, rejected.CodedMessage);
                return;
            }
            if (!_ledger.SwitchToFallback(entry.DispatchId, fallback, view.Id,
                    message, _laneSlots.LaneKeyId(entry.WorktreePath)))
            {
                return;
            }
            var (disconnects, attempt) = await LaunchMidTurnFallbackAsync(entry, setup, fallback, message, ct);
            if (attempt.Failure is not null)
            {
                var stamped = "turn.profile.fallback.failed: " + ConductorMessages.Text("turn.profile.fallback.failed#launch",
                    ("reason", reason), ("profile", fallback.Describe()), ("failure", attempt.Failure));
                _ledger.RecordExecutionFailure(entry.DispatchId, stamped);
                StampLaunchFailure(entry.DispatchId, stamped);
                return;
            }
            await RecordBirthAsync(new TurnBirthWatch(entry.DispatchId,
                    entry.SessionName, disconnects, attempt.Result, fallback, setup, entry.WorktreePath,
                    ConductorMessages.Text("turn.note.execution.fallback.prefix", ("reason", reason),
                        ("warnings", string.Join(" ", switched.Warnings)))), ct);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            NoteMidTurnBlocker(entry, watch, failure.GetType().Name, failure.GetType().Name + ": " + failure.Message, failure);
        }
        finally
        {
            watch.End(entry.DispatchId);
        }
    }
}
