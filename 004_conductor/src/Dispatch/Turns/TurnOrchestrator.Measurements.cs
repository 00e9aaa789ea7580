using System.Collections.Concurrent;
using PriroTec.AgentCli.Stream;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns.Wraps;
using PriroTec.Conductor.Domain.Dispatches;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Feeds;
using PriroTec.Conductor.Instrumentation;
using PriroTec.Conductor.Instrumentation.Markers;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Issues.TurnAnchors;
using PriroTec.Conductor.Issues.Turns;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Prompts;
using PriroTec.Conductor.Storage.Consoles;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Conductor-owned phase calls over a dispatch-owned Phase worker.
/// </summary>
public sealed partial class TurnOrchestrator
{
    public async Task<TurnReturnDelivery> MeasureReturnAsync(
        TurnView view,
        TurnLedgerEntry? entry,
        CancellationToken ct)
    {
        if (!TurnReturnDelivery.HasAddress(entry))
            return TurnReturnDelivery.Measure(null, entry);
        try
        {
            TurnTranscriptLoad probe = await _sessionHost.LoadTranscriptAsync(
                view.Id,
                view.SessionId,
                view.Cwd,
                view.Lane,
                view.Target,
                ct);
            if (probe.Reading.Status != "read")
                return TurnReturnDelivery.Unread(probe.Reading);

            string? unproduced = probe.Digest.Unproduced("return-send");
            return unproduced != null
                ? new TurnReturnDelivery("unmeasured", unproduced)
                : TurnReturnDelivery.Measure(probe.Digest.Events.MainTail, entry);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return new TurnReturnDelivery(
                "unmeasured",
                ConductorMessages.Text(
                    "turn.return.delivery#error",
                    ("error", ex.Message)));
        }
    }

    private async Task<ReviveDelivery?> MeasureReviveDeliveryAsync(
        TurnView turn,
        string body,
        IReadOnlySet<string> preResumeIds,
        long? before,
        CancellationToken ct)
    {
        int attempts = Math.Max(1, Opt.Turns.DeliveryConfirmationAttempts);
        TimeSpan interval = TimeSpan.FromMilliseconds(
            Math.Max(0, Opt.Turns.DeliveryPollIntervalMs));
        string expected = TurnUserInput.HashOf(body);
        TurnView? copy = null;
        long? after = null;
        string? measuredFailure = null;
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            (IReadOnlyList<TurnView> turns, _, _, _) = await _sessionHost.ReadRosterAsync(false, ct);
            TurnView? opened = turns.FirstOrDefault(candidate =>
                candidate.Id != turn.Id && !preResumeIds.Contains(candidate.Id)
                && string.Equals(candidate.Cwd, turn.Cwd, StringComparison.OrdinalIgnoreCase));
            if (opened != null)
                return new ReviveDelivery(
                    ConductorMessages.Text("turn.note.revive.delivery#copy"),
                    ConductorException.Conflict(
                        "turn.revive.copy.opened",
                        ConductorMessages.Text(
                            "turn.revive.copy.opened",
                            ("turnId", turn.Id),
                            ("copyId", opened.Id),
                            ("standing", opened.Standing))));
            copy = turns.FirstOrDefault(candidate =>
                candidate.Id == turn.Id);
            if (copy != null)
            {
                TurnTranscriptLoad load = await _sessionHost.LoadTranscriptAsync(
                    turn.Id,
                    turn.SessionId,
                    turn.Cwd,
                    turn.Lane,
                    turn.Target,
                    ct);
                if (load.Reading.Status == "read" && load.Digest is { } digest)
                {
                    measuredFailure = null;
                    after = digest.Bytes;
                    if (before != null)
                    {
                        TurnUserInput? accepted = digest.Events.MainInputs?.FirstOrDefault(input =>
                            input.Offset >= before.Value
                            && input.Sha256 == expected);
                        if (accepted != null)
                            return new ReviveDelivery(
                                ConductorMessages.Text(
                                    "turn.note.revive.delivery#seen",
                                    ("line", accepted.Line),
                                    ("before", before.Value),
                                    ("after", digest.Bytes),
                                    ("standing", copy.Standing),
                                    ("attempt", attempt),
                                    ("attempts", attempts)),
                                Failure: null);
                    }
                }
                else
                {
                    measuredFailure = $"{load.Reading.Status}: "
                        + (load.Reading.Failure
                            ?? ConductorMessages.Text("turn.note.revive.delivery#part.no.reason"));
                }
            }
            if (attempt < attempts)
                await Task.Delay(interval, _clock, ct);
        }
        if (copy != null)
        {
            if (before == null || measuredFailure != null || after == null)
                return new ReviveDelivery(
                    ConductorMessages.Text("turn.note.revive.delivery#unmeasured"),
                    ConductorException.Instrument(
                        "turn.revive.delivery.unmeasured",
                        ConductorMessages.Text(
                            "turn.revive.delivery.unmeasured",
                            ("turnId", turn.Id),
                            ("standing", copy.Standing),
                            ("before", BytesText(before)),
                            ("reading", measuredFailure
                                ?? ConductorMessages.Text(
                                    "turn.revive.delivery.unmeasured#part.reading.done")))));
        }
        string reason = copy == null
            ? ConductorMessages.Text(
                "turn.revive.not.delivered#part.reason.absent",
                ("attempts", attempts))
            : ConductorMessages.Text(
                "turn.revive.not.delivered#part.reason.unseen",
                ("standing", copy.Standing),
                ("before", BytesText(before)),
                ("after", BytesText(after)),
                ("attempts", attempts));
        return new ReviveDelivery(
            ConductorMessages.Text("turn.note.revive.delivery#not.delivered"),
            ConductorException.Conflict(
                "turn.revive.not.delivered",
                ConductorMessages.Text(
                    "turn.revive.not.delivered",
                    ("turnId", turn.Id),
                    ("reason", reason))));
    }

#if SECOND_COPY // derlenen: ConfirmTurnSkillListingAsync
    public async Task<TurnSkillListing?> ListAsync(
        TurnView opened,
        CancellationToken ct)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(
            Math.Max(0, Opt.Turns.ProcessListTimeoutMs));
        TimeSpan interval = TimeSpan.FromMilliseconds(
            Math.Max(0, Opt.Turns.ProcessReadinessPollMs));
        int poll = 0;
        for (; ; )
        {
            poll++;
            TurnTranscriptLoad load = await _client.LoadTranscriptAsync(
                opened.Id,
                opened.SessionId,
                opened.Cwd,
                opened.Lane,
                opened.Target,
                ct);
            if (load.Reading.Status == "read" && load.Digest.Events.AvailableSkillManifestPresent)
                return new TurnSkillListing(load.Digest.Events.AvailableSkillCount, poll);
            if (DateTime.UtcNow >= deadline)
            {
                string detail = load.Reading.Status == "read"
                    ? ConductorMessages.Text(
                        "turn.skills.absent.timeout#detail.absent",
                        ("timeoutMs", Math.Max(0, Opt.Turns.ProcessListTimeoutMs)))
                    : ConductorMessages.Text(
                        "turn.skills.absent.timeout#detail.unread",
                        ("status", load.Reading.Status),
                        ("failure", load.Reading.Failure));
                throw ConductorException.Conflict(
                    "turn.skills.absent",
                    ConductorMessages.Text(
                        "turn.skills.absent",
                        ("turnId", opened.Id),
                        ("poll", poll),
                        ("detail", detail)));
            }
            await Task.Delay(interval, _gate, ct);
        }
    }
#endif

    private async Task<TurnCloseExemptionVerdict> MeasureCloseExemptionAsync(
        TurnView turn,
        TurnLedgerEntry? entry,
        TurnTranscriptLoad? transcript,
        TurnSweepGuard? sweep,
        CancellationToken ct)
    {
        string? precondition = TurnCloseExemption.Precondition(
            turn,
            transcript?.Reading);
        TurnTranscriptParse? produced = precondition != null || transcript == null
            ? null
            : ProducedOnly(transcript.Digest);
        string? executionError = produced == null
            ? null
            : TurnCloseExemption.ExecutionError(produced);
        if (executionError != null && sweep == null)
            return new TurnCloseExemptionVerdict(
                "execution-error",
                executionError);
        if (!TurnCloseExemption.IdleStanding(turn.Standing))
            return new TurnCloseExemptionVerdict(null, precondition);
        if (sweep == null && entry != null)
        {
            string? signal = TurnCloseExemption.Signaled(
                turn,
                entry,
                _ledger.ListReturnSignals(entry.DispatchId),
                LastReopenedAt(entry));
            if (signal != null)
                return new TurnCloseExemptionVerdict(
                    "finished-signaled",
                    signal);
        }
        if (entry?.Bound() is TurnRecordBinding
            .IssueWork finishedIssue)
        {
            if (produced == null)
                return new TurnCloseExemptionVerdict(
                    null,
                    precondition);
            if (executionError != null)
                return new TurnCloseExemptionVerdict(
                    null,
                    ConductorMessages.Text(
                        "turn.note.close.sweep.execution.error",
                        ("error", executionError)));
            (IssueWork work, string issuesHome) = await ReadTurnWorkAsync(
                entry.Project,
                finishedIssue,
                ct);
            return TurnCloseExemption.FinishedIssue(
                produced,
                entry,
                work,
                issuesHome);
        }
        (PhaseDetail? phase, string? phaseFailure) =
            await ReadTurnPhaseAsync(entry, ct);
        string? terminal = TurnCloseExemption.PhaseTerminal(
            turn,
            entry,
            phase);
        if (executionError != null)
            return new TurnCloseExemptionVerdict(
                terminal == null ? null : "phase-terminal",
                terminal ?? ConductorMessages.Text(
                    "turn.note.close.sweep.execution.error",
                    ("error", executionError)));
        string? heldBy = sweep?.HeldBy;
        TurnCloseExemptionVerdict? measured = null;
        if (produced != null && (heldBy == null || terminal != null))
        {
            measured = await MeasureFinishedAsync(
                produced,
                entry,
                phase,
                phaseFailure,
                ct);
            if (measured.Arm != null)
                return measured;
        }
        if (terminal != null)
            return new TurnCloseExemptionVerdict("phase-terminal", terminal);
        if (produced == null)
            return new TurnCloseExemptionVerdict(
                null,
                ConductorMessages.Text(
                    "turn.note.close.phase.not.terminal",
                    ("precondition", precondition),
                    ("phase", phase?.Status
                        ?? phaseFailure
                        ?? ConductorMessages.Text(
                            "turn.note.close.phase.not.terminal#part.no.row"))));
        return measured
            ?? new TurnCloseExemptionVerdict(null, heldBy);
    }
}
