using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Sandbox;

namespace PriroTec.Conductor.Mcp;

/// <summary>Response shapers for the turn tools: report-only narrowing plus continuation hints.</summary>
public static class TurnMcpResponses
{
    /// <summary>
    /// Report-only narrowing of a dispatch turn: code-sourced permission lines are dropped,
    /// the verify build loses its job view, the response message replaces the message when
    /// present, the lane selection is folded to its brief, wildcard warnings are grouped and
    /// continuation hints are attached.
    /// </summary>
    public static DispatchTurnReport Dispatch(DispatchTurnReport report) => report with
    {
        AllowedToolSources = NonCodeSources(report.AllowedToolSources),
        VerifyBuild = report.VerifyBuild is null
            ? null
            : report.VerifyBuild with { Job = null },
        Message = report.ResponseMessage ?? report.Message,
        LaneSelection = BriefSelection(report.LaneSelection),
        Warnings = GroupWildcardWarnings(report.Warnings, report.AllowedTools),
        Hints = DispatchHints(report)
    };

    /// <summary>
    /// Report-only narrowing of an explicit issue dispatch turn: code-sourced permission lines
    /// are dropped, the message is folded once, the lane selection is folded to its brief and
    /// wildcard warnings are grouped.
    /// </summary>
    public static DispatchIssueTurnReport IssueDispatch(DispatchIssueTurnReport report) => report with
    {
        AllowedToolSources = NonCodeSources(report.AllowedToolSources),
        Message = report.ResponseMessage ?? report.Message,
        LaneSelection = BriefSelection(report.LaneSelection),
        Warnings = GroupWildcardWarnings(report.Warnings, report.AllowedTools)
    };

    /// <summary>
    /// Replaces the selection's rationale with its brief form when one is present;
    /// otherwise the selection is returned unchanged.
    /// </summary>
    private static TurnLaneSelection? BriefSelection(TurnLaneSelection? selection)
        => selection?.Brief is { } brief ? selection with { Rationale = brief } : selection;

    /// <summary>
    /// Folds the first-wildcard warnings of several rules into one grouped line that names the
    /// rules; other warnings keep their place, and a single rule's warning stays as it is.
    /// </summary>
    private static IReadOnlyList<string> GroupWildcardWarnings(IReadOnlyList<string> warnings, IReadOnlyList<string> allowedTools)
    {
        var ruleOf = allowedTools
            .SelectMany(rule => TurnPermissions.RuleWarningTexts(rule)
                .Where(w => w.Code == "turn.permission.warning.wildcard.first" && warnings.Contains(w.Text))
                .Select(w => (w.Text, rule)))
            .DistinctBy(w => w.Text)
            .ToDictionary(w => w.Text, w => w.rule, StringComparer.Ordinal);
        if (ruleOf.Count < 2) return warnings;                              // one rule: already singular
        var rules = warnings.Where(ruleOf.ContainsKey).Distinct(StringComparer.Ordinal)
                            .Select(w => $"'{ruleOf[w]}'");
        var grouped = ConductorMessages.Text("turn.warning.permission.rule.wildcard.first#grouped", ("count", ruleOf.Count), ("rules", string.Join(", ", rules)));
        var first = warnings.First(ruleOf.ContainsKey);
        return warnings.Where(w => w == first || !ruleOf.ContainsKey(w)).Select(w => w == first ? grouped : w).ToList();
    }

    /// <summary>
    /// Report-only condensation of the aligned lanes: fast-forwarded rows are dropped and
    /// counted instead, and skip reasons — which embed raw git output with newlines and hint
    /// lines — are condensed to one line, in the rows and in the warnings alike.
    /// </summary>
    public static AcceptTurnReport Accept(AcceptTurnReport report)
    {
        var alignments = report.Alignments.Where(a => !a.FastForwarded).Select(a => a with
        {
            SkipReason = a.SkipReason is null ? null : CondenseGitOutput(a.SkipReason)
        }).ToList();
        var warnings = report.Warnings;
        foreach (var alignment in report.Alignments.Where(a => a is not null && !a.FastForwarded && a.SkipReason is not null))
        {
            var condensed = CondenseGitOutput(alignment.SkipReason!);
            warnings = warnings.Select(w => w.Replace(alignment.SkipReason!, condensed, StringComparison.Ordinal)).ToList();
        }
        return report with
        {
            Alignments = alignments,
            AlignedCount = report.Alignments.Count(a => a.FastForwarded),
            Warnings = warnings,
            BuildGate = report.BuildGate is null ? null : NarrowGate(report.BuildGate),
            Hints = AcceptHints(report)
        };
    }

    /// <summary>
    /// Read-only gate verdict: the gate build's green tails follow the same narrowing as
    /// <see cref="NarrowGate"/>, and a hint is attached for an errored gate.
    /// </summary>
    public static AcceptGateReading GateReading(AcceptGateReading reading) => reading with
    {
        BuildGate = NarrowGate(reading.BuildGate),
        Hints = GateReadingHints(reading)
    };

    /// <summary>
    /// Report-only narrowing of the gate rerun: a passed build's green tails are replaced by
    /// a note naming the job that holds the full capture. Any non-passed gate stays whole.
    /// </summary>
    public static AcceptGateRerunReport GateRerun(AcceptGateRerunReport report) => report with
    {
        BuildGate = NarrowGate(report.BuildGate)
    };

    /// <summary>
    /// Attaches the close hints and, unless the close was forced or involved an execution
    /// error, drops the last events from the event summary.
    /// </summary>
    public static CloseTurnReport Close(CloseTurnReport report)
    {
        var narrowed = report with { Hints = CloseHints(report) };
        var events = report.Events;
        if (events is null) return narrowed;
        var keepEvents = report.Forced
            || report.Exemption == "execution-error"
            || events.LastEvents.Any(e => e.Kind == "execution-error");
        return keepEvents
            ? narrowed
            : narrowed with { Events = events with { LastEvents = Array.Empty<TurnEvent>() } };
    }

    /// <summary>Report-only narrowing of a passed gate's green captures (see
    /// <see cref="GateRerun"/>).</summary>
    private static BuildGateEvaluation NarrowGate(BuildGateEvaluation gate)
        => gate.Outcome == BuildGateOutcome.Passed
            ? gate with
            {
                Baseline = TrimGreenTail(gate.Baseline, gate.BaselineJobId),
                Result = TrimGreenTail(gate.Result, gate.ResultJobId),
                Producer = TrimGreenTail(gate.Producer, gate.ProducerJobId)
            }
            : gate;

    /// <summary>The cut names the job whose recorded output holds the full capture.</summary>
    private static BuildGateRun? TrimGreenTail(BuildGateRun? run, string jobId)
        => run is not null && run.Green && run.OutputTail is { Length: > 0 }
            ? run with { OutputTail = ConductorMessages.Text("mcp.truncated#build.output", ("count", run.OutputTail.Length), ("jobId", jobId)) }
            : run;

    private static IReadOnlyList<TurnPermissionEntry>? NonCodeSources(IReadOnlyList<TurnPermissionEntry>? sources)
    {
        var rest = sources?.Where(e => e.Source != "code").ToList();
        return rest is { Count: > 0 } ? rest : null;
    }

    /// <summary>Collapses git skip-reason output to a single line (no raw newlines,
    /// no hint lines) while accounting the trimmed hint characters.</summary>
    internal static string CondenseGitOutput(string text)
    {
        var lines = new List<string>();
        var trimmed = 0;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var hint = line.IndexOf("hint:", StringComparison.Ordinal);
            if (hint >= 0) { trimmed += line.Length - hint; line = line[..hint].TrimEnd(); }
            if (line.Length > 0) lines.Add(line);
        }
        var head = string.Join(' ', lines);
        return trimmed > 0 ? head + " " + ConductorMessages.Text("mcp.truncated#git.hint", ("count", trimmed)) : head;
    }

    /// <summary>Continuation cues on dispatch results.</summary>
    private static IReadOnlyList<string>? DispatchHints(DispatchTurnReport report) => TurnHint.Compose(
        TurnHint.When(report.Birth.Outcome == "awaiting-build").Text("hint.dispatch.turn.awaiting.build", ("dispatchId", report.DispatchId)),
        TurnHint.When(report.LaunchTargetSource is "global-default" or "unresolved")
            .Text("hint.dispatch.turn.launch.target.source", ("target", report.LaunchTarget), ("source", report.LaunchTargetSource)),
        TurnHint.When(report.StaleCoordinatorTurns is { Count: > 0 })
            .Text("hint.dispatch.turn.stale.coordinator.turns", ("count", report.StaleCoordinatorTurns?.Count ?? 0)),
        TurnHint.When(report.WaitCommand is { State: not "ready" })
            .Text("hint.dispatch.turn.wait.not.ready", ("state", report.WaitCommand?.State)),
        TurnHint.When(!string.IsNullOrWhiteSpace(report.AreaChoice?.JournalEntry)).Text("hint.dispatch.turn.area.journal.entry", ("taskRef", report.TaskRef), ("phase", report.PhaseNumber)),
        TurnHint.When(report.ReviveCandidate is not null).Text("hint.dispatch.turn.revive.candidate", ("turnId", report.ReviveCandidate?.TurnId)));

    /// <summary>Attaches the per-row continuation cues to the roster.</summary>
    public static TurnRosterReport Roster(TurnRosterReport report) => report with
    {
        Hints = RosterHints(report)
    };

    private static IReadOnlyList<string>? RosterHints(TurnRosterReport report)
        => TurnHint.Compose(report.Turns.SelectMany(RowHints).ToArray());

    private static IEnumerable<TurnHint> RowHints(TurnView row)
    {
        yield return TurnHint.When(row.Standing == "idle").Text("hint.list.turns.idle", ("turnId", row.Id));
        yield return TurnHint.When(row.Standing == "awaiting-local-prompt").Text("hint.list.turns.awaiting.local.prompt", ("turnId", row.Id));
        yield return TurnHint.When(row.Standing == "awaiting-input").Text("hint.list.turns.awaiting.input", ("turnId", row.Id));
        yield return TurnHint.When(row.Standing == "awaiting-birth").Text("hint.list.turns.awaiting.birth", ("dispatchId", row.Id));
        yield return TurnHint.When(row.CoordinatorLiveness == "defterde-yok")
            .Text("hint.list.turns.coordinator.absent", ("turnId", row.Id), ("address", row.CoordinatorAddress));
        yield return TurnHint.When(row.CoordinatorReaddressNeeded)
            .Text("hint.list.turns.readdress", ("turnId", row.Id), ("name", row.CoordinatorCurrentName));
        yield return TurnHint.When(row.LaneBuild is { Status: BuildJobStatus.Done, Read: "unread" })
            .Text("hint.list.turns.lane.build.unread", ("turnId", row.Id), ("jobId", row.LaneBuild?.JobId), ("outcome", row.LaneBuild?.Outcome));
    }

    /// <summary>Continuation cues on <c>accept.turn</c> results.</summary>
    private static IReadOnlyList<string>? AcceptHints(AcceptTurnReport report) => TurnHint.Compose(
        TurnHint.When(report.AlreadyMerged).Text("hint.accept.turn.already.merged", ("commit", report.LaneCommit), ("target", report.TargetBranch)));

    /// <summary>Continuation cues on <c>close.turn</c> results.</summary>
    private static IReadOnlyList<string>? CloseHints(CloseTurnReport report) => TurnHint.Compose(
        TurnHint.When(report.Standing == "not-born").Text("hint.close.turn.not.born", ("turnId", report.TurnId)));

    /// <summary>Attaches the continuation cues to the turn's birth reading.</summary>
    public static TurnBirthReading Birth(TurnBirthReading reading, bool rowOpen) => reading with
    {
        Hints = BirthHints(reading, rowOpen)
    };

    private static IReadOnlyList<string>? BirthHints(TurnBirthReading reading, bool rowOpen) => TurnHint.Compose(
        TurnHint.When(reading.Outcome == "born-idle").Text("hint.read.turn.birth.born.idle", ("dispatchId", reading.DispatchId)),
        TurnHint.When(reading.Outcome == "not-confirmed").Text("hint.read.turn.birth.not.confirmed", ("dispatchId", reading.DispatchId)),
        TurnHint.When(rowOpen && reading.Outcome is not ("pending" or "awaiting-build")).Text("hint.read.turn.birth.row.open", ("dispatchId", reading.DispatchId), ("outcome", reading.Outcome)));

    /// <summary>Continuation cues on <c>revive.turn</c> results.</summary>
    public static ReviveTurnReport Revive(ReviveTurnReport report) => report with { Hints = ReviveHints(report) };

    private static IReadOnlyList<string>? ReviveHints(ReviveTurnReport report) => TurnHint.Compose(
        TurnHint.When(report.MessageSource == "default").Text("hint.revive.turn.default.message", ("turnId", report.TurnId)));

    /// <summary>Continuation cues on <c>read.turn.events</c> pages.</summary>
    public static TurnEventPage Events(TurnEventPage page) => page with { Hints = EventHints(page) };

    private static IReadOnlyList<string>? EventHints(TurnEventPage page) => TurnHint.Compose(
        TurnHint.When(page.Transcript.Status != "read").Text("hint.read.turn.events.transcript.unread", ("status", page.Transcript.Status)));

    private static IReadOnlyList<string>? GateReadingHints(AcceptGateReading reading) => TurnHint.Compose(
        TurnHint.When(reading.BuildGate.Outcome == BuildGateOutcome.Error).Text("hint.read.accept.gate.error"));

    /// <summary>Report-only row narrowing of the readiness answer: ok rows drop their
    /// resolution, other rows stay unchanged.</summary>
    public static ReadinessReport ReadinessReading(ReadinessReport report) => report with
    {
        Checks = report.Checks.Select(c => c.Result == "ok"
            ? c with { Resolution = string.Empty }
            : c).ToList(),
        Hints = ReadinessHints(report)
    };

    private static IReadOnlyList<string>? ReadinessHints(ReadinessReport report) => TurnHint.Compose(
        TurnHint.When(report.Unmeasured > 0).Text("hint.read.readiness.unmeasured", ("count", report.Unmeasured), ("keys", string.Join(", ", report.Checks.Where(c => c.Result == "unmeasured").Select(c => c.Key)))));

    /// <summary>Continuation cues on <c>request.build.*</c> acceptances.</summary>
    public static BuildJobRecord RequestBuild(BuildJobRecord job) => job with { Hints = RequestBuildHints(job) };

    private static IReadOnlyList<string>? RequestBuildHints(BuildJobRecord job) => TurnHint.Compose(
        TurnHint.When(job.WaitCommand is { State: not "ready" }).Text("hint.request.build.wait.not.ready", ("jobId", job.Id), ("state", job.WaitCommand?.State)));

    /// <summary>Continuation cues on <c>read.build.result</c> results.</summary>
    public static BuildResultView BuildResult(BuildResultView view) => view with { Hints = BuildResultHints(view) };

    private static IReadOnlyList<string>? BuildResultHints(BuildResultView view) => TurnHint.Compose(
        TurnHint.When(view.Outcome == BuildGateOutcome.Error).Text("hint.read.build.result.error", ("jobId", view.Id)));

    /// <summary>Continuation cues on <c>read.ci.ancestry</c> results.</summary>
    public static CiAncestryResult CiAncestry(CiAncestryResult result) => result with { Hints = CiAncestryHints(result) };

    private static IReadOnlyList<string>? CiAncestryHints(CiAncestryResult result) => TurnHint.Compose(
        TurnHint.When(result.Fetch.Status != "fetched").Text("hint.read.ci.ancestry.fetch", ("tag", result.Tag), ("status", result.Fetch.Status)));

    /// <summary>Continuation cues on <c>run.sandbox.job</c> results: a final-failed job whose
    /// summary records a failed final run gets a hint.</summary>
    public static SandboxJobView SandboxRun(SandboxJobView view) => view with { Hints = SandboxRunHints(view) };

    private static IReadOnlyList<string>? SandboxRunHints(SandboxJobView view) => TurnHint.Compose(
        TurnHint.When(view is { Outcome: SandboxJobOutcome.FinalFailed, Summary.FinalSucceeded: false }).Text("hint.run.sandbox.job.final.failed", ("jobId", view.Id)));

    /// <summary>Continuation cues on <c>read.sandbox.result</c> results.</summary>
    public static SandboxJobView SandboxResult(SandboxJobView view) => view with { Hints = SandboxResultHints(view) };

    private static IReadOnlyList<string>? SandboxResultHints(SandboxJobView view) => TurnHint.Compose(
        TurnHint.When((view.FailedCallsTruncated ?? false)).Text("hint.read.sandbox.result.failed.calls.truncated", ("shown", view.FailedCalls?.Count ?? 0), ("total", view.Summary?.McpFailed), ("jobId", view.Id)));
}
