/*
 * Merges dispatch-ledger entries into the turn roster. Enrich overlays ledger fields onto rows the
 * roster already shows, matching them by Id. AwaitingBuild and AwaitingBirth create rows for open
 * ledger entries that the roster does not show yet. Those created rows go through LedgerRow and
 * then Merge, so every row tied to a ledger entry carries the same ledger metadata and coordinator
 * measurement. The evidence members return coded evidence, and their string twins read back its
 * plain text.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Hosts;
using PriroTec.Conductor.Dispatch.Sessions;
using PriroTec.Conductor.Dispatch.Skills;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnRosterLedger
{
    /// <summary>
    /// Keeps the order and count of the input views: a view whose Id has no ledger entry is
    /// returned unchanged, and one with an entry is rebuilt by Merge.
    /// </summary>
    public static IReadOnlyList<TurnView> Enrich(
        IReadOnlyList<TurnView> views,
        IReadOnlyDictionary<string, TurnLedgerEntry> ledger,
        IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        return views.Select(v =>
            ledger.TryGetValue(v.Id, out var e)
                ? Merge(v, e, peers, rosterWarnings)
                : v).ToList();
    }

    public static IReadOnlyList<TurnView> AwaitingBuild(
        IReadOnlyList<TurnLedgerEntry> open,
        IReadOnlyList<TurnView> roster,
        Func<string, TurnBuildState> readBuild,
        IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings,
        DateTimeOffset now)
    {
        // Only open entries with birth outcome "awaiting-build" that the roster does not show
        // become rows here.
        return NotShownByRoster(open, roster, "awaiting-build").Select(e =>
        {
            // readBuild is called once for each such entry, and its result is stored on the row so
            // callers get both the derived evidence and the raw build state.
            var build = readBuild(e.BuildJobId);
            var row = LedgerRow(e, "awaiting-build", AwaitingBuildEvidenceCoded(build), peers, rosterWarnings, now);
            return row with { Build = build };
        }).ToList();
    }

    public static IReadOnlyList<TurnView> AwaitingBirth(
        IReadOnlyList<TurnLedgerEntry> open,
        IReadOnlyList<TurnView> roster,
        IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings,
        DateTimeOffset now)
    {
        // The filter selects entries whose birth outcome is "pending", but the rows it produces
        // carry the standing "awaiting-birth".
        return NotShownByRoster(open, roster, "pending").Select(e =>
            LedgerRow(e, "awaiting-birth", AwaitingBirthEvidenceCoded, peers, rosterWarnings, now))
            .ToList();
    }

    /// <summary>
    /// Each read builds new evidence and returns only its text.
    /// </summary>
    public static string AwaitingBirthEvidence =>
        AwaitingBirthEvidenceCoded.Text.Text;

    public static TurnEvidence AwaitingBirthEvidenceCoded =>
        TurnEvidence.Of("turn.standing.evidence.awaiting.birth", ConductorMessages.Text("turn.standing.evidence.awaiting.birth"));

    private static IEnumerable<TurnLedgerEntry> NotShownByRoster(IReadOnlyList<TurnLedgerEntry> open,
        IReadOnlyList<TurnView> roster, string birthOutcome)
    {
        // Roster ids are compared ordinally. An entry is skipped if the roster shows either its
        // DispatchId or its TurnId, so a turn that appears under either id is never listed twice;
        // for example, an entry with TurnId "t1" is dropped when the roster holds "t1".
        var shown = roster.Select(v => v.Id).ToHashSet(StringComparer.Ordinal);
        return open.Where(e => e.ClosedAt == null && e.BirthOutcome == birthOutcome)
            .Where(e => !shown.Contains(e.DispatchId) && (e.TurnId == null || !shown.Contains(e.TurnId)));
    }

    private static TurnView LedgerRow(TurnLedgerEntry entry, string standing,
        TurnEvidence evidence,
        IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings, DateTimeOffset now)
    {
        // The age is measured from CreatedAt and rounded to one decimal: an entry created 90
        // minutes before now gives 1.5 hours. Worktree holds the normalized key, while the raw
        // path is kept beside it.
        var view = new TurnView(
            entry.DispatchId, "", entry.SessionName, entry.WorktreePath,
            "", standing, evidence.Text.Text,
            entry.CreatedAt, Math.Round((now - entry.CreatedAt).TotalHours, 1),
            false, entry.Lane,
            Target: entry.Target,
            Worktree: TurnWorktreeKey.Normalize(entry.WorktreePath))
            .WithEvidence(evidence);
        // Merge runs last, so the ledger fields and coordinator state override anything the
        // synthetic view set.
        return Merge(view, entry, peers, rosterWarnings);
    }

    public static string AwaitingBuildEvidence(TurnBuildState? build) => AwaitingBuildEvidenceCoded(build).Text.Text;

    /// <summary>
    /// Picks the evidence by build state: a null build means no job. A null Status means the job
    /// could not be read. Queued and Running each have their own message, and any other status is
    /// reported as finished along with its Outcome.
    /// </summary>
    public static TurnEvidence AwaitingBuildEvidenceCoded(TurnBuildState? build)
    {
        var head = ConductorMessages.Text("turn.standing.evidence.awaiting.build#part.head");
        if (build is null)
            return TurnEvidence.Of("turn.standing.evidence.awaiting.build.no.job", ConductorMessages.Text("turn.standing.evidence.awaiting.build#no.job", ("head", head)));
        switch (build.Status)
        {
            case null:
                // The coded absence is attached as the "absence" part only when AbsenceCoded
                // exists; otherwise the parts are null.
                return new TurnEvidence(
                    CodedText.Of(
                        "turn.standing.evidence.awaiting.build.unread",
                        ConductorMessages.Text("turn.standing.evidence.awaiting.build#unread", ("head", (object)head), ("jobId", (object)build.JobId), ("absence", (object)build.Absence)),
                        ("jobId", build.JobId)),
                    build.AbsenceCoded is { } absence ? [absence.Part("absence")] : null);
            case BuildJobStatus.Queued:
                return TurnEvidence.Of(
                    "turn.standing.evidence.awaiting.build.queued",
                    ConductorMessages.Text("turn.standing.evidence.awaiting.build#queued", ("head", (object)head), ("jobId", (object)build.JobId))
                    + (build.QueuePosition is { } p ? ConductorMessages.Text("turn.standing.evidence.awaiting.build#part.position", ("position", p)) : ""),
                    ("jobId", build.JobId), ("position", build.QueuePosition));
            case BuildJobStatus.Running:
                return TurnEvidence.Of(
                    "turn.standing.evidence.awaiting.build.running",
                    ConductorMessages.Text("turn.standing.evidence.awaiting.build#running", ("head", (object)head), ("jobId", (object)build.JobId)), ("jobId", build.JobId));
            default:
                return TurnEvidence.Of(
                    "turn.standing.evidence.awaiting.build.finished",
                    ConductorMessages.Text("turn.standing.evidence.awaiting.build#finished", ("head", (object)head), ("jobId", (object)build.JobId), ("outcome", build.Outcome)),
                    ("jobId", build.JobId), ("outcome", build.Outcome?.ToString()));
        }
    }

    private static TurnView Merge(TurnView view, TurnLedgerEntry entry,
        IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings)
    {
        // A blank or whitespace-only address becomes null, which skips MeasureCoordinator and
        // leaves liveness and current name null.
        var address = string.IsNullOrWhiteSpace(entry.CoordinatorAddress) ? null : entry.CoordinatorAddress;
        var coord = address is null ? null : TurnCoordinatorGate.MeasureCoordinator(address, entry.CoordinatorSessionId, peers, rosterWarnings);
        // SkillEvidence is re-derived together with the exclusion verdict rather than copied as
        // is. CoordinatorReaddressNeeded is true only when the view's host is alive and the
        // measured liveness equals the literal "canli-ad-degisti"; with no coordinator it is
        // false.
        return view with
        {
            Project = entry.Project, TaskRef = entry.TaskRef, TaskNumber = entry.TaskNumber, PhaseNumber = entry.PhaseNumber,
            Intent = entry.Intent,
            ExecutionProfile = entry.ExecutionProfile, Model = entry.Model, Effort = entry.Effort,
            ProfileSource = entry.ProfileSource, ProfileEvidence = entry.ProfileEvidence,
            SkillEvidence = TurnSkillExclusionReader.WithVerdict(entry.SkillEvidence, entry.SkillExclusion),
            SkillExclusion = entry.SkillExclusion,
            ProfileSlot = entry.ProfileSlot, FallbackReason = entry.FallbackReason,
            ExecutionFailure = entry.ExecutionFailure,
            CoordinatorAddress = address, CoordinatorLiveness = coord?.Liveness,
            CoordinatorCurrentName = coord?.CurrentName, CoordinatorSessionId = entry.CoordinatorSessionId,
            ClosedAt = entry.ClosedAt,
            CoordinatorReaddressNeeded = view.HostAlive && coord?.Liveness == "canli-ad-degisti",
            IssueRef = entry.IssueRef, IssueWorkOrdinal = entry.IssueWorkOrdinal, IssueWorkStage = entry.IssueWorkStage,
        };
    }
}
