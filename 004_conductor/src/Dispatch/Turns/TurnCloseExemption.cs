/*
 * Tests a turn against several independent conditions. Each test returns null when its condition
 * does not hold, or a message text from ConductorMessages that serves as evidence when it does.
 * Precondition gates on the turn's standing and the transcript read. PhaseTerminal, Signaled,
 * ExecutionError and HeldByVerify are single tests. Finished and FinishedIssue build a verdict
 * from three checks (ended turn, returned, completed), carried in the private Check record, and
 * list every unmet reason at once. Timestamps are parsed by ReviewedAtUtc as UTC and compared with
 * the ledger entry's BirthMeasuredAt; the class holds no state beyond constants.
 */
using System.Runtime.CompilerServices;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnCloseExemption
{
    /// <summary>
    /// Arm labels for a verdict. Returned picks FinishedArm or JournaledArm from the delivery
    /// status, and that choice becomes the arm of a passing Finished or FinishedIssue verdict.
    /// </summary>
    public const string FinishedArm = "finished-delivered";
    public const string JournaledArm = "finished-journaled";
    public const string ExecutionErrorArm = "execution-error";
    public const string PhaseTerminalArm = "phase-terminal";
    public const string SignaledArm = "finished-signaled";
    /// <summary>
    /// The stop reason the transcript's main tail must end with for EndedTurn to pass.
    /// </summary>
    private const string EndTurn = "end_turn";

    /// <summary>
    /// Null means the turn may be examined further. Standing is checked first, so a wrong standing
    /// is reported even when the transcript is also unread. This is stricter than IdleStanding:
    /// only "awaiting-coordinator" passes here, not "idle".
    /// </summary>
    public static string? Precondition(TurnView turn, TurnTranscriptReading reading)
    {
        if (turn.Standing != "awaiting-coordinator")
        {
            return ConductorMessages.Text("turn.close.exemption.precondition#standing",
                ("standing", turn.Standing), ("awaiting", "awaiting-coordinator"), ("idle", "idle"));
        }

        if (reading.Status != "read")
        {
            return ConductorMessages.Text("turn.close.exemption.precondition#transcript",
                ("status", reading.Status), ("failure", reading.Failure));
        }

        return null;
    }

    /// <summary>
    /// Both values count as idle for PhaseTerminal and Signaled; null or any other standing does
    /// not.
    /// </summary>
    public static bool IdleStanding(string? standing) =>
        standing == "awaiting-coordinator" || standing == "idle";

    /// <summary>
    /// A null phase forwards a null status to PhaseTerminalStatuses.IsTerminal.
    /// </summary>
    public static bool IsTerminal(PhaseDetail? phase) =>
        PhaseTerminalStatuses.IsTerminal(phase?.Status);

    /// <summary>
    /// The turn has a ledger entry, stands idle, and the phase it ran under carries a
    /// terminal status. Null when it does not hold; otherwise the arm's evidence line.
    /// </summary>
    public static string? PhaseTerminal(TurnView turn, TurnLedgerEntry? entry, PhaseDetail? phase)
    {
        // All three must hold: a ledger entry, an idle standing and a terminal phase status.
        if (entry is null || !IdleStanding(turn.Standing) || !IsTerminal(phase))
        {
            return null;
        }

        return ConductorMessages.Text("turn.close.exemption.phase.terminal",
            ("phase", PhaseAddress(entry)), ("status", phase!.Status), ("standing", turn.Standing));
    }

    /// <summary>
    /// Only "do" entries can be held. The loop looks for a verify entry in the open list that is
    /// still unclosed, has the same task and phase numbers, and names this entry's session (ordinal
    /// match) as its counterpart. The first such verify whose liveness yields a text decides the
    /// result.
    /// </summary>
    public static string? HeldByVerify(
        TurnLedgerEntry entry,
        IReadOnlyList<TurnLedgerEntry> open,
        IReadOnlyList<TurnView> roster,
        bool rosterMeasured)
    {
        if (entry.Intent != "do")
        {
            return null;
        }

        foreach (var verify in open)
        {
            if (verify.Intent != "verify"
                || verify.ClosedAt.HasValue
                || verify.TaskNumber != entry.TaskNumber
                || verify.PhaseNumber != entry.PhaseNumber
                || !string.Equals(verify.CounterpartAddress, entry.SessionName, StringComparison.Ordinal))
            {
                continue;
            }

            // Liveness cases: a verify without a TurnId yields the "unborn" part with its birth
            // outcome. With a TurnId whose roster turn has a live host, it yields the "alive"
            // part. Otherwise, a measured roster proves the turn gone, so live is null and the
            // loop moves on. An unmeasured roster cannot rule the turn out, so the "unmeasured"
            // part holds.
            var turn = verify.TurnId is null ? null : roster.FirstOrDefault(v => v.Id == verify.TurnId);
            var live = verify.TurnId is not null
                ? turn is not null && turn.HostAlive
                    ? ConductorMessages.Text("turn.close.exemption.held.by.verify#part.live.alive",
                        ("standing", turn.Standing))
                    : rosterMeasured
                        ? null
                        : ConductorMessages.Text("turn.close.exemption.held.by.verify#part.live.unmeasured")
                : ConductorMessages.Text("turn.close.exemption.held.by.verify#part.live.unborn",
                    ("birth", verify.BirthOutcome));
            if (live is not null)
            {
                // The turn label falls back to the DispatchId when the verify has no TurnId yet.
                return ConductorMessages.Text("turn.close.exemption.held.by.verify",
                    ("phase", PhaseAddress(entry)),
                    ("turn", verify.TurnId ?? verify.DispatchId),
                    ("live", live),
                    ("session", entry.SessionName));
            }
        }

        return null;
    }

    /// <summary>
    /// A turn that stands idle and whose latest signal, at or after <paramref name="reopenedAt"/>
    /// when one was measured, is of kind "finished" is delivered by that signal. Null when it
    /// does not hold.
    /// </summary>
    public static string? Signaled(
        TurnView turn,
        TurnLedgerEntry? entry,
        IReadOnlyList<TurnReturnSignal> signals,
        DateTimeOffset? reopenedAt)
    {
        if (entry is null || !IdleStanding(turn.Standing))
        {
            return null;
        }

        // LastOrDefault takes the last matching element in the list as given. When reopenedAt is
        // set, only signals at or after it are considered. Example: signals [finished, paused],
        // both after reopenedAt, pick "paused", so the result is null. If every signal predates
        // reopenedAt, delivered is null.
        var delivered = signals
            .LastOrDefault(s => reopenedAt is not { } r || s.SignaledAt >= r);
        if (delivered is null || delivered.Kind != "finished")
        {
            return null;
        }

        // The signal time is rendered as UTC in the same format ReviewedAtUtc parses.
        return ConductorMessages.Text("turn.close.exemption.signaled",
            ("signalId", delivered.Id),
            ("at", delivered.SignaledAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss")),
            ("standing", turn.Standing),
            ("phase", PhaseAddress(entry)));
    }

    public static string? ExecutionError(TurnTranscriptParse parse)
    {
        // Only the transcript's last execution error is considered; its description and line go
        // into the evidence.
        var error = parse.LastExecutionError;
        return error is null
            ? null
            : ConductorMessages.Text("turn.close.exemption.execution.error",
                ("error", error.Describe()), ("line", error.Line));
    }

    public static TurnCloseExemptionVerdict Finished(
        TurnTranscriptParse parse,
        TurnLedgerEntry? entry,
        PhaseDetail? phase,
        string? phaseFailure,
        PhaseQuestionList? questions = null,
        string? questionsFailure = null,
        IReadOnlySet<string>? turnIdentities = null)
    {
        // MainTail may be null. Completed and the checks in FinishedWith each report their own
        // reason for that case rather than failing early.
        var completed = Completed(
            parse.MainTail, entry, phase, phaseFailure, questions, questionsFailure, turnIdentities);
        return FinishedWith(parse, entry, completed);
    }

    /// <summary>
    /// Prefixes the key id, so "k1" becomes "pat:k1".
    /// </summary>
    public static string PatIdentity(string keyId) => "pat:" + keyId;

    /// <summary>
    /// The finished verdict for a turn standing over an issue: <paramref name="work"/> must be
    /// read, closed, and closed at or after the moment the entry was born
    /// (<see cref="TurnLedgerEntry.BirthMeasuredAt"/>); an unmeasured birth refuses.
    /// </summary>
    public static TurnCloseExemptionVerdict FinishedIssue(
        TurnTranscriptParse parse,
        TurnLedgerEntry? entry,
        IssueWork? work,
        string? workFailure)
    {
        // A refusal text becomes the completed check's unmet reason. On the other branch
        // WorkClosedAfterBirth returned null, which it does only after confirming both work and
        // entry are non-null.
        var completed = WorkClosedAfterBirth(entry, work, workFailure) is { } refusal
            ? TurnCloseExemption.Check.Fail(refusal)
            : new TurnCloseExemption.Check(null,
                ConductorMessages.Text("turn.close.exemption.completed.met#issue",
                    ("phase", PhaseAddress(entry!)), ("status", work!.Status)));
        return FinishedWith(parse, entry, completed);
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure wins: unread work, missing entry, open
    /// work, unmeasured birth, empty close time, unparsable close time, close before birth. The
    /// comparison is strict, so a close time exactly equal to the birth passes.
    /// </summary>
    public static string? WorkClosedAfterBirth(TurnLedgerEntry? entry, IssueWork? work, string? workFailure)
    {
        if (work is null)
        {
            return ConductorMessages.Text("turn.close.exemption.issue#unread",
                ("failure", workFailure ?? "olculemedi"));
        }

        if (entry is null)
        {
            return ConductorMessages.Text("turn.close.exemption.completed#entry.missing");
        }

        if (work.IsOpen)
        {
            return ConductorMessages.Text("turn.close.exemption.issue#open",
                ("phase", PhaseAddress(entry!)));
        }

        if (entry!.BirthMeasuredAt is not { } birth)
        {
            return ConductorMessages.Text("turn.close.exemption.issue#birth.unmeasured");
        }

        // Work that is not open but has a null or empty ClosedAt still refuses, naming its status.
        if (work.ClosedAt is not { Length: > 0 } raw)
        {
            return ConductorMessages.Text("turn.close.exemption.issue#closed.at.missing",
                ("status", work.Status));
        }

        if (ReviewedAtUtc(raw) is not { } closedAt)
        {
            return ConductorMessages.Text("turn.close.exemption.issue#closed.at.unparsable",
                ("raw", raw));
        }

        return closedAt < birth
            ? ConductorMessages.Text("turn.close.exemption.issue#before.birth",
                ("raw", raw), ("birth", birth.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss")))
            : null;
    }

    /// <summary>
    /// The ended-turn, returned and completed checks joined: every unmet reason is listed,
    /// and only when none is left does the verdict carry the returned arm.
    /// </summary>
    private static TurnCloseExemptionVerdict FinishedWith(
        TurnTranscriptParse parse,
        TurnLedgerEntry? entry,
        TurnCloseExemption.Check completed)
    {
        // All three checks are evaluated regardless of each other, so a refusal lists every unmet
        // reason rather than only the first.
        var endedTurn = EndedTurn(parse.MainTail);
        var returned = Returned(parse.MainTail, entry);
        var unmet = new[] { endedTurn, returned.Unmet, completed.Unmet }
            .OfType<string>()
            .ToList();
        // Example: a stop reason of "max_tokens" plus an unmet return produces those two reasons
        // joined by "; " with a null arm. The arm is taken only from the returned check, since
        // completed checks never set one.
        return unmet.Count > 0
            ? new TurnCloseExemptionVerdict(null, string.Join("; ", unmet))
            : new TurnCloseExemptionVerdict(returned.Arm, ConductorMessages.Text(
                "turn.close.exemption.finished.met",
                ("returned", returned.Met), ("completed", completed.Met)));
    }

    /// <summary>
    /// True only for a verify entry with a measured birth whose phase has a checkpoint and lacks a
    /// review at or after the birth. That is exactly the case in which Completed goes on to consult
    /// the question list.
    /// </summary>
    public static bool NeedsQuestions(TurnLedgerEntry? entry, PhaseDetail? phase)
    {
        if (entry is not { Intent: "verify" } || entry.BirthMeasuredAt is not { } birth)
        {
            return false;
        }

        return phase is { HasCheckpoint: true } && ReviewAfter(phase, birth) is not null;
    }

    private static string? EndedTurn(TurnMainTail? tail)
    {
        if (tail is null)
        {
            return ConductorMessages.Text("turn.close.exemption.ended#tail.unmeasured");
        }

        // Exact, case-sensitive comparison; a null stop reason fails and is shown as the reason.
        return tail.LastStopReason == EndTurn
            ? null
            : ConductorMessages.Text("turn.close.exemption.ended#stop.reason",
                ("reason", tail.LastStopReason), ("expected", EndTurn));
    }

    private static TurnCloseExemption.Check Returned(TurnMainTail? tail, TurnLedgerEntry? entry)
    {
        // "delivered" and "journaled" pass with different arms. Any other status fails, carrying
        // the measured detail into the reason.
        var delivery = TurnReturnDelivery.Measure(tail, entry);
        return delivery.Status switch
        {
            "delivered" => new TurnCloseExemption.Check(null, delivery.Detail, FinishedArm),
            "journaled" => new TurnCloseExemption.Check(null, delivery.Detail, JournaledArm),
            _ => TurnCloseExemption.Check.Fail(ConductorMessages.Text("turn.close.exemption.returned.unmet",
                ("detail", delivery.Detail))),
        };
    }

    // A verify turn whose review the status read shows at or after the moment the entry
    // was born (entry.BirthMeasuredAt) decided its phase.
    internal static bool ReviewDecidedByTurn(TurnLedgerEntry? entry, PhaseDetail? phase) =>
        entry is { Intent: "verify" } && entry.BirthMeasuredAt is { } birth
        && phase is not null && ReviewAfter(phase, birth) is null;

    // A do turn is completed once its phase no longer reads "in-progress". A verify turn is
    // completed when a review stands at or after the entry's birth; without one, a
    // checkpoint phase may still complete on a human-owned verification question the turn
    // left behind, and any other phase refuses.
    private static TurnCloseExemption.Check Completed(
        TurnMainTail? tail,
        TurnLedgerEntry? entry,
        PhaseDetail? phase,
        string? phaseFailure,
        PhaseQuestionList? questions,
        string? questionsFailure,
        IReadOnlySet<string>? turnIdentities)
    {
        // Entry is checked before phase, so a missing entry is reported even when the phase is
        // also unread.
        if (entry is null)
        {
            return TurnCloseExemption.Check.Fail(ConductorMessages.Text("turn.close.exemption.completed#entry.missing"));
        }

        if (phase is null)
        {
            return TurnCloseExemption.Check.Fail(
                ConductorMessages.Text("turn.close.exemption.completed#phase.unread",
                    ("failure", phaseFailure ?? "olculemedi")));
        }

        switch (entry.Intent)
        {
            case "do":
                // The status is trimmed and compared case-insensitively, so " In-Progress " counts
                // as running. A null status counts as not running, so the do turn completes.
                var status = phase.Status?.Trim() ?? string.Empty;
                return string.Equals(status, "in-progress", StringComparison.OrdinalIgnoreCase)
                    ? TurnCloseExemption.Check.Fail(
                        ConductorMessages.Text("turn.close.exemption.completed#do.running",
                            ("status", phase.Status)))
                    : new TurnCloseExemption.Check(null,
                        ConductorMessages.Text("turn.close.exemption.completed.met#do"));

            case "verify":
                // A verify turn cannot be judged without a measured birth, because every later
                // comparison is against it.
                if (entry.BirthMeasuredAt is not { } birth)
                {
                    return TurnCloseExemption.Check.Fail(
                        ConductorMessages.Text("turn.close.exemption.completed#verify.birth.unmeasured"));
                }

                // With no review at or after the birth, a phase whose HasCheckpoint is false or
                // null fails with that reason. A checkpoint phase tries the human-question path
                // instead, and if that also fails, both reasons are joined.
                if (ReviewAfter(phase, birth) is { } missing)
                {
                    if (phase.HasCheckpoint != true)
                    {
                        return TurnCloseExemption.Check.Fail(missing);
                    }

                    var leftToHuman = CheckpointVerdictLeftToHuman(
                        tail, entry, birth, questions, questionsFailure, turnIdentities);
                    // On success the human path's own Met text becomes the completed evidence.
                    return leftToHuman.Unmet is { } anyHuman
                        ? TurnCloseExemption.Check.Fail(missing + "; " + anyHuman)
                        : leftToHuman;
                }

                return new TurnCloseExemption.Check(null,
                    ConductorMessages.Text("turn.close.exemption.completed.met#verify"));

            default:
                // Any intent other than "do" or "verify" fails and names the intent.
                return TurnCloseExemption.Check.Fail(ConductorMessages.Text(
                    "turn.close.exemption.completed#intent.unknown", ("intent", entry.Intent)));
        }
    }

    // Null when the phase's latest review was recorded at or after the birth; otherwise the
    // reason it was not.
    private static string? ReviewAfter(PhaseDetail phase, DateTimeOffset birth)
    {
        // Only the latest review is examined; earlier reviews never count. A null or empty time
        // reads as a missing review.
        var raw = phase.LatestReview?.ReviewedAt;
        if (raw is not { Length: > 0 })
        {
            return ConductorMessages.Text("turn.close.exemption.completed#verify.review.missing");
        }

        if (ReviewedAtUtc(raw) is not { } reviewedAt)
        {
            return ConductorMessages.Text("turn.close.exemption.completed#verify.review.unparsable",
                ("raw", raw));
        }

        // A review time equal to the birth counts as after it.
        return reviewedAt >= birth
            ? null
            : ConductorMessages.Text("turn.close.exemption.completed#verify.review.before.birth",
                ("raw", raw), ("birth", birth.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss")));
    }

    /// <summary>
    /// A null Unmet means the check passed and Met holds its evidence. Fail leaves Met empty. Arm
    /// is set only by Returned.
    /// </summary>
    private sealed record Check(string? Unmet, string Met = "", string? Arm = null)
    {
        public static Check Fail(string reason) => new(reason);
    }

    /// <summary>
    /// A checkpoint phase with no review after the birth: the turn must have left a blocking,
    /// human-owned verification question that is open or was answered at or after the birth,
    /// and no open verification question owned by anyone else. The question must then be
    /// measured by a known turn at or after the birth, or the turn's transcript tail must hold
    /// a journal write for its phase at or after the birth.
    /// </summary>
    private static TurnCloseExemption.Check CheckpointVerdictLeftToHuman(
        TurnMainTail? tail,
        TurnLedgerEntry entry,
        DateTimeOffset birth,
        PhaseQuestionList? questions,
        string? questionsFailure,
        IReadOnlySet<string>? turnIdentities)
    {
        if (questions is null)
        {
            return TurnCloseExemption.Check.Fail(
                ConductorMessages.Text("turn.close.exemption.completed#checkpoint.questions.unread",
                    ("failure", questionsFailure ?? "olculemedi")));
        }

        // Every question of kind "verification", regardless of its time, feeds both the human
        // filter and the foreign-owner check below.
        var birthed = questions.Questions
            .Where(q => q.Kind == "verification")
            .ToList();
        // A qualifying question is blocking, owned by "human-principal", and either still open or
        // answered at or after the birth. An empty or unparsable answer time on a closed question
        // excludes it.
        var human = birthed
            .Where(q => q is
            {
                Blocking: true,
                AnswerOwner: "human-principal",
            }
                && (q.IsOpen || AtOrAfter(q.AnsweredAt, birth)))
            .ToList();
        if (human.Count == 0)
        {
            return TurnCloseExemption.Check.Fail(
                ConductorMessages.Text("turn.close.exemption.completed#checkpoint.human.question.missing",
                    ("owner", "human-principal")));
        }

        // Even when a human question qualifies, any open verification question with another owner,
        // including a null owner, fails the check.
        if (birthed.FirstOrDefault(q => q.IsOpen && q.AnswerOwner != "human-principal")
            is { } own)
        {
            return TurnCloseExemption.Check.Fail(
                ConductorMessages.Text("turn.close.exemption.completed#checkpoint.own.question.open",
                    ("owner", own.AnswerOwner), ("ordinal", own.Ordinal)));
        }

        // For the evidence text, an open human question is preferred; otherwise the first
        // qualifying one is used.
        var part = human.FirstOrDefault(q => q.IsOpen) ?? human[0];
        var state = part.IsOpen
            ? ConductorMessages.Text("turn.close.exemption.completed.met#checkpoint.part.open",
                ("ordinal", part.Ordinal))
            : ConductorMessages.Text("turn.close.exemption.completed.met#checkpoint.part.answered",
                ("ordinal", part.Ordinal), ("at", part.AnsweredAt));
        // A turn measurement on any qualifying question is tried first. The question it finds may
        // differ from the one described in state.
        if (human.FirstOrDefault(q => MeasuredByTurn(q, birth, turnIdentities)) is { } measured)
        {
            return new TurnCloseExemption.Check(null,
                ConductorMessages.Text("turn.close.exemption.completed.met#checkpoint.measured",
                    ("owner", "human-principal"),
                    ("state", state),
                    ("ordinal", measured.Ordinal),
                    ("at", measured.Measurement.MeasuredAt)));
        }

        // A missing tail only refuses when no measured question was found.
        if (tail is null)
        {
            return TurnCloseExemption.Check.Fail(
                ConductorMessages.Text("turn.close.exemption.completed#checkpoint.tail.unmeasured"));
        }

        // Null Journals is treated as empty, and writes without a time are skipped. The last write
        // at or after the birth that touches this entry's phase serves as evidence.
        if ((tail.Journals ?? Array.Empty<TurnJournalWrite>())
            .LastOrDefault(j => j.At is { } at && at >= birth && WritesTurnPhase(j, entry))
            is { } journal)
        {
            return new TurnCloseExemption.Check(null,
                ConductorMessages.Text("turn.close.exemption.completed.met#checkpoint",
                    ("owner", "human-principal"),
                    ("state", state),
                    ("phase", PhaseAddress(entry)),
                    ("line", journal.Line)));
        }

        return TurnCloseExemption.Check.Fail(
            ConductorMessages.Text("turn.close.exemption.completed#checkpoint.journal.missing",
                ("phase", PhaseAddress(entry))));
    }

    /// <summary>
    /// Null, empty or unparsable text counts as not at or after the birth.
    /// </summary>
    private static bool AtOrAfter(string? raw, DateTimeOffset birth) =>
        raw is { Length: > 0 } && ReviewedAtUtc(raw) is { } at && at >= birth;

    /// <summary>
    /// A question counts as measured by a turn when its measurement carries an identity key
    /// the caller knows (<paramref name="turnIdentities"/>) and a measured time at or after
    /// the birth.
    /// </summary>
    private static bool MeasuredByTurn(PhaseQuestion question, DateTimeOffset birth, IReadOnlySet<string>? turnIdentities)
    {
        // Requires a non-empty identity key, a non-null identity set, and the key in that set. The
        // measured time then goes through AtOrAfter, so a missing time returns false.
        if (question.Measurement is not { MeasuredIdentityKey: { Length: > 0 } key, MeasuredAt: var at }
            || turnIdentities is null
            || !turnIdentities.Contains(key))
        {
            return false;
        }

        return AtOrAfter(at, birth);
    }

    /// <summary>
    /// Delegates to the same class that Returned uses for delivery, so both apply one phase match.
    /// </summary>
    private static bool WritesTurnPhase(TurnJournalWrite journal, TurnLedgerEntry entry) =>
        TurnReturnDelivery.WritesTurnPhase(journal, entry);

    /// <summary>
    /// The phase label in every message comes from TurnReturnDelivery, which keeps it consistent
    /// with the delivery detail texts.
    /// </summary>
    private static string PhaseAddress(TurnLedgerEntry entry) => TurnReturnDelivery.PhaseAddress(entry);

    /// <summary>
    /// Parses a timestamp in the exact "yyyy-MM-dd HH:mm:ss" format as UTC; null when it
    /// does not match.
    /// </summary>
    internal static DateTimeOffset? ReviewedAtUtc(string raw) =>
        DateTime.TryParseExact(raw.Trim(), "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero)
            : null;
}
