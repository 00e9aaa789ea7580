/*
 * Closes turn ledger rows that have no live turn behind them and builds the close reports,
 * messages and helper readings that other close paths use. An unborn row (one whose birth never
 * spawned) is closed through the ledger with an unmeasured usage note. A row that was bound and
 * then left the roster is measured from its transcript first and closed afterwards. The ledger,
 * session host and clock are shared by every path, and each report is assembled from localized
 * message texts. The remaining members resolve permissions, look up a turn on the roster, read
 * issue work and reopen times, judge whether a finished turn is exempt, and build launch commands.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>Closing a row whose birth never spawned. No process exists anywhere to stop, and a
    /// slot this tool's own scheduler never acquired is not its to release — so those two ends are
    /// a not-reached, not a failure.</summary>
    private CloseTurnReport TryCloseUnbornRow(TurnLedgerEntry entry, bool force)
    {
        // When the ledger does not take the unborn close, the row is read again to learn why. A
        // row that is already closed gets the idempotent report. A missing row, or one that has
        // gained a turn id, returns null so that another path can handle it.
        if (!_ledger.MarkUnbornClosed(entry.DispatchId, _clock.GetUtcNow(), "close_turn", "cancelled"))
        {
            var prior = _ledger.Find(entry.DispatchId);
            if (prior?.ClosedAt is not null) return AlreadyClosedUnborn(prior, force);
            if (prior is null || prior.TurnId is not null) return null!;
            // Reached only when the fresh row is still unborn and open, so the report below is
            // built from that fresh copy rather than the stale argument.
            entry = prior;  // bound since the read: the bound-turn path closes it
        }

        // Records an unmeasured usage entry carrying the unborn note and reads the summary back,
        // so the report shows what the ledger now holds.
        var usage = RecordAndReadUsage(entry.DispatchId, _sessionHost.UnmeasuredUsage(TurnUsageReporter.UnbornUsageNote));
        // Both failure strings start with their message code, so a reader can match on the code
        // whatever language the text is in.
        var harvestFailure = "turn.close.harvest.failed: " + ConductorMessages.Text("turn.close.harvest.failed#unborn");
        var stopFailure = "turn.close.stop.failed: " + ConductorMessages.Text("turn.close.stop.failed#unborn");
        var evidence = ConductorMessages.Text("turn.note.close.unborn", ("birth", entry.BirthOutcome),
            ("harvestFailure", harvestFailure), ("stopFailure", stopFailure), ("cancelWindows", TurnCancelWindows),
            ("session", entry.SessionName));
        // The harvest is empty and the transcript is marked "unmeasured" because no process ever
        // ran to produce either one.
        return new CloseTurnReport(
            entry.DispatchId, NotBornStanding, force, Harvest: "", Message: evidence,
            HarvestFailure: harvestFailure, StopFailure: stopFailure, HarvestSource: "terminal-tail",
            Transcript: new TurnTranscriptReading("unmeasured", null, null,
                ConductorMessages.Text("turn.note.close.unborn#part.transcript")),
            Events: null, Usage: usage, Exemption: null, KeyRevocations: null, AlreadyClosedAt: null, Hints: null);
    }

    /// <summary>Idempotence: a second close of a closed unborn row reports the row as it stands
    /// and changes nothing.</summary>
    private CloseTurnReport AlreadyClosedUnborn(TurnLedgerEntry entry, bool force)
    {
        // ClosedAt is non-null here because the only caller reaches this method after checking it.
        // It is shown in UTC to the second.
        var at = entry.ClosedAt!.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        var harvestFailure = "turn.close.harvest.failed: " + ConductorMessages.Text("turn.close.harvest.failed#already.closed", ("at", at));
        var stopFailure = "turn.close.stop.failed: " + ConductorMessages.Text("turn.close.stop.failed#already.closed", ("at", at));
        // Usage is only read here, never recorded, so closing the row again adds no usage rows.
        var usage = TurnUsageSummary.From(entry, _ledger.ListUsage(entry.DispatchId));
        var evidence = ConductorMessages.Text("turn.note.close.unborn#already.closed", ("at", at),
            ("closer", entry.ClosedBy ?? ConductorMessages.Text("turn.note.birth.closed.row#part.closer.unknown")),
            ("reason", entry.CloseReason ?? "olculemedi"), ("birth", entry.BirthOutcome),
            ("session", entry.SessionName));
        // Setting AlreadyClosedAt to the stored close time is what marks this report as a repeat,
        // unlike the first close, which passes null.
        return new CloseTurnReport(
            entry.DispatchId, NotBornStanding, force, Harvest: "", Message: evidence,
            HarvestFailure: harvestFailure, StopFailure: stopFailure, HarvestSource: "terminal-tail",
            Transcript: new TurnTranscriptReading("unmeasured", null, null,
                ConductorMessages.Text("turn.note.close.unborn#part.transcript")),
            Events: null, Usage: usage, Exemption: null, KeyRevocations: null, AlreadyClosedAt: entry.ClosedAt, Hints: null);
    }

    /// <summary>A row that was bound and then lost its turn join: no process, transcript or slot of
    /// this tool's remains, so the close records its outcome and nothing else.</summary>
    private async Task<CloseTurnReport> CloseRosterlessRowAsync(
        TurnLedgerEntry entry, bool force, CancellationToken ct)
    {
        // Measured before the row is closed — a turn whose transcript still reads gives the
        // close a grounded count instead of a forever-unmeasured row.
        var turnId = entry.TurnId!;
        var transcript = await _sessionHost.LoadTranscriptAsync(
            turnId, entry.SessionId, entry.WorktreePath, entry.Lane, entry.Target, ct);
        // Events are summarized only from a transcript whose status is "read". Any other status
        // leaves events null, which later selects the terminal-tail source and a harvest failure.
        var events = transcript.Reading.Status == "read" ? Summarize(turnId, transcript.Digest.Events) : null;
        // Sessions the dispatch replaced are passed in as well, so the measurement can take them
        // into account alongside the current session.
        var measurement = await _sessionHost.MeasureUsageAsync(turnId, entry.SessionId,
            entry.WorktreePath, entry.Lane, entry.Target, transcript, _ledger.ListReplacedSessions(entry.DispatchId), ct);
        // The row is closed only after the transcript load and the measurement have completed,
        // with no reason and the rosterless standing.
        _ledger.MarkClosed(entry.DispatchId, _clock.GetUtcNow(), "close_turn", null, RosterlessStanding);
        var usage = RecordAndReadUsage(entry.DispatchId, measurement);
        var harvestFailure = events is null
            ? "turn.close.harvest.failed: " + ConductorMessages.Text("turn.close.harvest.failed#rosterless", ("status", transcript.Reading.Status), ("failure", transcript.Reading.Failure))
            : null;
        var stopFailure = "turn.close.stop.failed: " + ConductorMessages.Text("turn.close.stop.failed#rosterless");
        // This report is keyed by the turn id, whereas the unborn reports use the dispatch id. The
        // no-work note is appended only when the events show that no tool calls were made.
        return new CloseTurnReport(
            turnId, RosterlessStanding, force, Harvest: "",
            Message: ConductorMessages.Text("turn.note.close.rosterless",
                ("dispatchId", entry.DispatchId), ("birth", entry.BirthOutcome),
                ("harvestFailure", harvestFailure is null ? "" : harvestFailure + " "), ("stopFailure", stopFailure))
            + NoWorkPart(events),
            HarvestFailure: harvestFailure, StopFailure: stopFailure, HarvestSource: events is null ? "terminal-tail" : "transcript-events",
            Transcript: transcript.Reading, Events: events, Usage: usage, Exemption: null, KeyRevocations: null,
            AlreadyClosedAt: null, Hints: null);
    }

    private static string CloseMessage(TurnView turn, TurnTranscriptReading transcript,
        string? harvestFailure, string? stopFailure,
        TurnCloseExemptionVerdict? exemption = null)
    {
        // Optional parts are appended in a fixed order: exemption arm, unresolved transcript,
        // harvest failure, stop failure, then forced-alive. For example, a transcript with status
        // "missing" and a stop failure on a live host adds three parts after the evidence.
        var text = ConductorMessages.Text("turn.note.close", ("evidence", turn.Evidence));
        var arm = exemption?.Arm;
        if (arm is not null)
            text += " " + ConductorMessages.Text("turn.note.close#part.exempt", ("arm", arm), ("detail", exemption!.Detail));
        if (transcript.Status != "read")
            text += " " + ConductorMessages.Text("turn.note.close#part.transcript.unresolved", ("status", transcript.Status),
                ("failure", transcript.Failure), ("max", HarvestMaxChars));
        if (harvestFailure is not null)
            text += " " + ConductorMessages.Text("turn.note.close#part.harvest.failed", ("failure", harvestFailure));
        if (stopFailure is not null)
            text += " " + ConductorMessages.Text("turn.note.close#part.stop.failed", ("failure", stopFailure));
        // The forced-alive note needs both conditions: the stop failed and the host still reports
        // alive.
        if (stopFailure is not null && turn.HostAlive) text += " " + ConductorMessages.Text("turn.note.close#part.forced.alive");
        return text;
    }

    // The reader of a no-work closed row: a turn whose tool-call count stayed at zero through a
    // complete read. An unmeasured transcript never records a judgment.
    private static string NoWorkPart(TurnEventSummary? events)
    {
        // A summary with no tool-call count entry gives null here, so no judgment is made. Only an
        // explicit zero count produces the note.
        var toolCalls = events?.Counts.FirstOrDefault(c => c.Kind == "tool-call");
        if (events is null || toolCalls is not { Count: 0 }) return "";
        return " " + ConductorMessages.Text("turn.note.close#part.no.work",
            ("reason", events.LastStopReason), ("total", events.Total), ("readWith", events.ReadWith));
    }

    /// <summary>
    /// Keeps the tail, not the head, behind a notice of how many characters were dropped. For
    /// instance, with a limit of 1000, a 1500-character harvest becomes a notice saying 500 dropped
    /// and 1000 kept, followed by its last 1000 characters.
    /// </summary>
    private static string CapHarvest(string harvest) =>
        harvest.Length <= HarvestMaxChars ? harvest :
        ConductorMessages.Text("turn.truncated#harvest", ("dropped", harvest.Length - HarvestMaxChars), ("kept", HarvestMaxChars)) +
        "\n" + harvest[^HarvestMaxChars..];

    /// <summary>Keeps only what a parse actually produced, in a copy — the ledger parse is never
    /// mutated: an unproduced execution error clears the last error, and an unproduced turn end,
    /// return send or tool call clears the main tail.</summary>
    private static TurnTranscriptParse ProducedOnly(TurnTranscriptSnapshot snapshot)
    {
        var parse = snapshot.Events;
        // The with-expressions build new records, so the snapshot's own parse is left as it was.
        if (snapshot.Unproduced("execution-error") is not null)
            parse = parse with { LastExecutionError = null };
        // Any one of the three unproduced kinds is enough to clear the main tail.
        if (snapshot.Unproduced("turn-end") is not null || snapshot.Unproduced("return-send") is not null
            || snapshot.Unproduced("tool-call") is not null)
            parse = parse with { MainTail = null };
        return parse;
    }

    private async Task<(IssueWork? Work, string? Failure)> ReadTurnWorkAsync(
        string project, TurnRecordBinding.IssueWork binding, CancellationToken ct)
    {
        // A missing issue client comes back as a failure text rather than an exception, so the
        // close can still go ahead.
        if (_issues is null) return (null, ConductorMessages.Text("turn.note.close.work#client.missing"));
        try
        {
            var works = await _issues.ListIssueWorksAsync(project, binding.IssueRef, ct);
            // The first listed work whose ordinal matches is used. The not-listed text reports how
            // many works were returned, to help diagnose a wrong ordinal.
            var work = works.FirstOrDefault(w => w.Ordinal == binding.Ordinal);
            if (work is null)
                return (null, ConductorMessages.Text("turn.note.close.work#not.listed",
                    ("issueRef", binding.IssueRef), ("ordinal", binding.Ordinal), ("count", works.Count)));
            return (work, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation still propagates. Coded exceptions give their coded message, and any
            // other exception is reduced to its type name and message.
            return (null, e is ConductorException coded ? coded.CodedMessage : e.GetType().Name + ": " + e.Message);
        }
    }

    private DateTimeOffset? LastReopenedAt(TurnLedgerEntry entry)
    {
        // Returns the latest ReopenedAt across all close records of the dispatch, or null if none
        // was ever reopened.
        DateTimeOffset? last = null;
        foreach (var close in _ledger.ListTurnCloses(entry.DispatchId))
        {
            if (close.ReopenedAt is { } reopened && (last is null || reopened > last))
                last = reopened;
        }
        return last;
    }

    private async Task<TurnCloseExemptionVerdict> MeasureFinishedAsync(TurnTranscriptParse parse, TurnLedgerEntry entry,
        PhaseDetail? phase, string? phaseFailure, CancellationToken ct)
    {
        PhaseQuestionList? questions = null;
        string? questionsFailure = null;
        IReadOnlySet<string>? patIdentities = null;
        // Questions and key identities are gathered only when the exemption needs questions and
        // the row is bound to a phase. Otherwise both stay null for the verdict.
        if (TurnCloseExemption.NeedsQuestions(entry, phase) && entry.Bound() is TurnRecordBinding.Phase bound)
        {
            try
            {
                questions = await _taskServer.ListPhaseQuestionsAsync(bound.TaskNumber, bound.PhaseNumber, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failed question listing is passed on as text, so the verdict can weigh it
                // instead of the close throwing.
                questionsFailure = ConductorException.Describe(e);
            }
            // Takes the key ids of the turn plus the row's own key, drops null and empty ids, maps
            // each through PatIdentity, and deduplicates with ordinal comparison.
            patIdentities = _ledger.ListTurnKeys(entry.DispatchId).Select(k => k.KeyId).Append(entry.KeyId)
                .OfType<string>().Where(k => k.Length > 0).Select(TurnCloseExemption.PatIdentity)
                .ToHashSet(StringComparer.Ordinal);
        }
        return TurnCloseExemption.Finished(parse, entry, phase, phaseFailure, questions, questionsFailure, patIdentities);
    }

    /// <summary>
    /// Trailing collaborators are optional and default to null. Members that use them, such as the
    /// issue read, check for null before calling.
    /// </summary>
    public TurnOrchestrator(
        ITaskServerClient taskServer, ITurnLedger ledger, TurnSessionHost host,
        TurnLaneSlots slots, BuildService buildService, ITurnBirthScheduler birthScheduler,
        IOptions<ConductorOptions> options, TimeProvider clock, ILogger<TurnOrchestrator> log,
        TurnWaitCommandSource waitCommands, ITurnPermissionRuleSource? permissionRules = null,
        IIssueClient? issues = null, IIdentityClient? identity = null, LocalModelReservations? reservations = null,
        TurnPhaseHolderGate? phaseHolders = null, ITurnCallerSessionProbe? callerSessions = null)
    {
        _taskServer = taskServer;
        _ledger = ledger;
        _sessionHost = host;
        _laneSlots = slots;
        _buildService = buildService;
        _birthScheduler = birthScheduler;
        _options = options;
        _clock = clock;
        _logger = log;
        _waitCommands = waitCommands;
        _permissionRules = permissionRules;
        _issues = issues;
        _identity = identity;
        _reservations = reservations;
        _phaseHolders = phaseHolders;
        _callerSessions = callerSessions;
    }

    /// <summary>
    /// Reads the options value on every access instead of caching it.
    /// </summary>
    private ConductorOptions Opt => _options.Value;

    /// <summary>
    /// A null permission rule source passes null rules to the resolver. The wait, lock and
    /// self-write-deny rules always come from the wait command source and the driver.
    /// </summary>
    private TurnPermissionSet ResolvePermissions(string intent, string project, string lane, string role) =>
        TurnPermissions.Resolve(intent, Opt.Turns, project, _permissionRules?.List(), lane, role,
            _waitCommands.BuildWaitRule(), _sessionHost.Driver.Writers.Permissions.SelfWriteDeny,
            _waitCommands.LockWaitRule());

    private async Task<TurnView> RequireTurnAsync(string? turnId, CancellationToken ct, bool includeCompleted = true)
    {
        // A null id is treated as empty, and surrounding spaces are trimmed before the check and
        // the ordinal match.
        var id = (turnId ?? "").Trim();
        if (id.Length == 0) throw TurnErrors.IdRequired();
        // Completed turns are included by default, so a finished turn can still be found and
        // closed.
        var (turns, _, _, _) = await _sessionHost.ReadRosterAsync(includeCompleted, ct);
        var turn = turns.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.Ordinal));
        if (turn is null)
            throw TurnErrors.NotFound(id, ConductorMessages.Text("turn.not.found#part.where.roster"),
                ConductorMessages.Text("turn.not.found#part.detail.pruned.lifecycle"));
        return turn;
    }

    private LaunchCommand TurnLaunchArgs(LaneLaunch laneLaunch, string sessionName, string worktreePath, string intent,
        string project, string lane, TurnExecutionProfile profile, string body, TurnPermissionSet? permissions = null)
    {
        // When no permission set is passed, one is resolved from the role the lane slots give for
        // this project and lane.
        permissions ??= ResolvePermissions(intent, project, lane, _laneSlots.RoleOf(project, lane));
        var writer = _sessionHost.Driver.Writers.Permissions;
        // The settings path and permission mode come from the driver's permission writer, with the
        // settings path placed in the worktree.
        return _sessionHost.Driver.Launch(laneLaunch, new TurnLaunchSpec(sessionName, body, worktreePath,
            writer.SettingsPath(worktreePath), writer.PermissionMode(Opt.Turns.PermissionMode),
            permissions.AllowedTools, permissions.DisallowedTools, profile.Model, profile.Effort));
    }
}
