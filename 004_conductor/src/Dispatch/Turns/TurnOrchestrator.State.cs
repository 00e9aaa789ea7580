/*
 * Keeps the orchestrator's injected collaborators and constants, plus small helpers shared by the
 * turn flows for ledger stamping, fault handling, reading births, closing, reviving and issue
 * dispatch. Most helpers write to the turn ledger by dispatch id and take their timestamps from
 * the injected clock. A boundary fault is logged once and turned into a "where: description"
 * string, which then goes into the birth stamp and the unborn-close record. Closing captures the
 * session, then closes and measures the ledger row only when one exists, and finally revokes keys
 * according to the row's binding kind.
 */
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

// Orkestratorun durumu: kurucunun doldurdugu alanlar.
public sealed partial class TurnOrchestrator
{
    private readonly ITaskServerClient _taskServer;
    private readonly ITurnLedger _ledger;
    private readonly TurnSessionHost _sessionHost;
    private readonly TurnLaneSlots _laneSlots;
    private readonly BuildService _buildService;
    private readonly ITurnBirthScheduler _birthScheduler;
    private readonly IOptions<ConductorOptions> _options;
    /// <summary>
    /// Every timestamp written here comes from this provider rather than from the system clock.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<TurnOrchestrator> _logger;
    private readonly TurnWaitCommandSource _waitCommands;
    /// <summary>
    /// These collaborators are declared nullable, so any code that uses them must handle their
    /// absence.
    /// </summary>
    private readonly ITurnPermissionRuleSource? _permissionRules;
    private readonly IIssueClient? _issues;
    private readonly IIdentityClient? _identity;
    private readonly LocalModelReservations? _reservations;
    private readonly TurnPhaseHolderGate? _phaseHolders;
    private readonly ITurnCallerSessionProbe? _callerSessions;

    // Kapsam sorusu konsola yazilir (TurnReadLine konsoldan okur).
    private TextWriter interactive => Console.Out;

    // Sabitler: olay penceresi (1-100, varsayilan 50), izin reddi raporunun tur sayisi, hasat tavani.
    private const int EventsDefaultLimit = 50;
    private const int DenialsDefaultTurns = 20;
    private const int SummaryProblemEvents = 5;
    private const int HarvestMaxChars = 4000;
    private const string NotBornStanding = "not-born";
    private const string RosterlessStanding = "rosterless";
    private const string MidTurnStopBlocker = "stop";
    /// <summary>
    /// Used both as the conflict code and as the message key when a do-dispatch meets a dependency
    /// that is still open.
    /// </summary>
    private const string DependencyNotDoneCode = "turn.dispatch.dependency.not.done";

    // Dis surecin sinirindaki hata: isbirlikli iptal disindaki her istisna.
    private static bool IsBoundaryFault(Exception ex) => ex is not OperationCanceledException;

    // Kapanis (shutdown) iptali: istisna iptal, belirtec de iptal edilmis.
    private static bool StoppedBy(Exception ex, CancellationToken ct) =>
        ex is OperationCanceledException && ct.IsCancellationRequested;

    // Sinir hatasini gunluge yazar, satira yazilacak metni dondurur.
    private string BoundaryFault(Exception ex, string dispatchId, string where)
    {
        // The full exception goes to the log, while callers store only the returned short text in
        // ledger notes.
        _logger.LogError(ex, "Tur {DispatchId} {Where} adiminda dustu", dispatchId, where);
        // For example, where "recover.setup" gives "recover.setup: " followed by the exception's
        // description.
        return where + ": " + ConductorException.Describe(ex);
    }

    /// <summary>
    /// Stamps a launch-failed birth with the current time but does not close the row, so callers
    /// that must end the row do that separately.
    /// </summary>
    private void StampLaunchFailure(string dispatchId, string failure) =>
        _ledger.StampBirth(dispatchId, new TurnBirthStamp(TurnBirthOutcome.LaunchFailed, failure, _clock.GetUtcNow()));

    /// <summary>
    /// The note names the session, the job and what the shutdown interrupted.
    /// </summary>
    private void StampShutdownCut(string dispatchId, string sessionName, string job, string what) =>
        StampLaunchFailure(dispatchId, ConductorMessages.Text("turn.note.birth.shutdown",
            ("session", sessionName), ("job", job), ("what", what)));

    // Firlatan baslatma ya da dogum: dogum launch-failed damgalanir, dogmamis satir kapanir.
    private void CloseFaultedLaunch(string dispatchId, Exception fault, string where)
    {
        // The failure text is built, and logged, first so that the birth note and the close record
        // carry the same string.
        var failure = BoundaryFault(fault, dispatchId, where);
        StampLaunchFailure(dispatchId, failure);
        // The same where label and failure text go into the close record, so the row's close
        // reason matches its birth note.
        _ledger.MarkUnbornClosed(dispatchId, _clock.GetUtcNow(), where, failure);
    }

    /// <summary>
    /// Birth faults are handled exactly like launch faults.
    /// </summary>
    private void CloseFaultedBirth(string dispatchId, Exception fault, string where) =>
        CloseFaultedLaunch(dispatchId, fault, where);

    // Dogum yoklamasinin sonucu deftere yazilir (varsa not onekiyle).
    private async Task RecordBirthAsync(TurnBirthWatch watch, CancellationToken ct)
    {
        var (stamp, _) = await ObserveBirthAsync(watch, ct);
        // The prefix and note are joined with one space: a prefix "P" and a note "N" give "P N".
        _ledger.StampBirth(watch.DispatchId, watch.NotePrefix is null ? stamp : stamp with { Note = watch.NotePrefix + " " + stamp.Note });
    }

    /// <summary>
    /// A pending reading has no turn or session id yet, only the session name.
    /// </summary>
    private TurnBirthReading PendingBirth(string dispatchId, string sessionName) =>
        new(dispatchId, TurnBirthOutcome.Pending, ConductorMessages.Text("turn.note.birth.pending"), null, null, sessionName);

    /// <summary>
    /// A null birth note becomes an empty string; the other fields are copied as they are.
    /// </summary>
    private static TurnBirthReading BirthOf(TurnLedgerEntry entry) =>
        new(entry.DispatchId, entry.BirthOutcome, entry.BirthNote ?? "", entry.TurnId, entry.SessionId, entry.SessionName,
            entry.BirthMeasuredAt, entry.ProfileEvidence, entry.SkillEvidence, entry.SkillExclusion);

    // Dogum okumasi: satir ve satirin hala acik olup olmadigi.
    public (TurnBirthReading Reading, bool Open) ReadTurnBirthRow(string dispatchId)
    {
        // A null id is treated as blank, and surrounding whitespace is trimmed, so " abc " looks
        // up "abc".
        var id = (dispatchId ?? "").Trim();
        if (id.Length == 0) throw TurnErrors.IdRequired();
        var entry = _ledger.Find(id) ?? throw TurnErrors.NotFound(id, ConductorMessages.Text("turn.not.found#part.where.ledger"));
        // The row counts as open while its ClosedAt is unset.
        return (BirthOf(entry), entry.ClosedAt is null);
    }

    public TurnBirthReading ReadTurnBirth(string dispatchId) => ReadTurnBirthRow(dispatchId).Reading;

    // Teslim kaniti: oturumun transcript'i icerik tasiyor.
    private static bool DeliveryEvidenced(TurnView turn) => turn.TranscriptBytes is > 0;

    /// <summary>
    /// For example, 1024 gives "1024 bayt" and null gives "olculemedi".
    /// </summary>
    private static string BytesText(long? bytes) => bytes is { } b ? b + " bayt" : "olculemedi";

    /// <summary>
    /// A missing id and an empty signal list both give null, so callers handle a single "no unread
    /// signals" case.
    /// </summary>
    private static IReadOnlyList<TurnReturnSignalView>? ReadReturnSignalStatus(
        IReadOnlyDictionary<string, IReadOnlyList<TurnReturnSignal>> unread, string dispatchId) =>
        unread.TryGetValue(dispatchId, out var signals) && signals.Count > 0
            ? signals.Select(TurnReturnSignalView.Of).ToList()
            : null;

    private TurnUsageSummary RecordAndReadUsage(string dispatchId, TurnUsageMeasurement measurement)
    {
        // The usage is written before the row is read back, so the summary includes this
        // measurement.
        _ledger.RecordUsage(dispatchId, measurement);
        return TurnUsageSummary.From(_ledger.Find(dispatchId)!, _ledger.ListUsage(dispatchId));
    }

    // Tur ortasi gecisin engeli: ayni engel bir kez, sabit onekle dogum notuna yazilir.
    private void NoteMidTurnBlocker(TurnLedgerEntry entry, TurnExecutionFailureWatch watch, string blocker, string note, Exception? failure)
    {
        // Deduplicates by dispatch id and blocker, so repeated passes do not append the same note
        // again.
        if (watch.BlockerNoted(entry.DispatchId, blocker)) return;
        if (failure is not null) _logger.LogWarning(failure, "Tur {DispatchId} tur ortasi gecisi kosamadi", entry.DispatchId);
        // The blocker is marked as noted only when the append succeeds, so a failed append lets a
        // later pass try again.
        if (_ledger.AppendBirthNote(entry.DispatchId, MidTurnBlockedNote + " " + note)) watch.MarkBlockerNoted(entry.DispatchId, blocker);
    }

    // Yedek profille yeniden baslatma mesaji: turun defterdeki ilk mesaji; yoksa gecis olmaz.
    private static string? MidTurnFallbackMessage(TurnLedgerEntry entry, TurnExecutionProfile fallback, string reason) =>
        string.IsNullOrWhiteSpace(entry.LaunchMessage) ? null : entry.LaunchMessage;

    /// <summary>
    /// Builds a conflict that reports the turn's id, standing and evidence.
    /// </summary>
    private static ConductorException AlreadyLive(TurnView turn) =>
        ConductorException.Conflict("turn.revive.live", ConductorMessages.Text("turn.revive.live",
            ("turnId", turn.Id), ("standing", turn.Standing), ("evidence", turn.Evidence)));

    // Canlandirilan turun agacinda baska bir tur (defter ya da roster) olmamali.
    private static void RequireReviveLaneFree(IReadOnlyList<TurnView> views, IReadOnlyList<TurnLedgerEntry> open,
        IReadOnlyList<string> rosterWarnings, string worktree, string turnId, string? dispatchId)
    {
        // The third argument is true only when reading the roster produced no warnings; the
        // revived turn and its own dispatch id are excluded so the turn does not block itself.
        var others = TurnLaneOccupancy.In(TurnLaneOccupancy.Of(views, open, rosterWarnings.Count == 0), worktree)
            .Where(o => o.Id != turnId && o.Id != dispatchId).ToList();
        // The message lists every occupant, joined by "; ", and names the first occupant's lane,
        // or the worktree when that occupant has no entry.
        if (others.Count > 0)
            throw ConductorException.Conflict("turn.lane.busy", ConductorMessages.Text("turn.lane.busy",
                ("worktree", worktree), ("occupants", string.Join("; ", others.Select(o => o.Describe))),
                ("lane", others[0].Entry?.Lane ?? worktree), ("cancelWindows", TurnCancelWindows)));
    }

    private async Task<LaneIdentityRefresh?> RefreshReviveIdentityAsync(string worktree, string? surface,
        List<string> refreshed, CancellationToken ct)
    {
        var refresh = await _laneSlots.Prepare.RefreshIdentityAsync(worktree, surface!, _sessionHost.Driver.Writers.Profile.ProfileSyncEditor, ct);
        // With no refresh, a single no-target line is recorded so the caller's list still explains
        // the outcome.
        refreshed.AddRange(refresh?.Lines ?? [LaneIdentityRefresh.NoTargetLine]);
        // The refresh is returned so RevokeUnusedAsync can revoke its key if the revive does not
        // go through.
        return refresh;
    }

    // Canlandirma kosamadiysa yeni basilan anahtar iptal edilir.
    private async Task RevokeUnusedAsync(string worktree, LaneIdentityRefresh? refresh, CancellationToken ct)
    {
        // There is nothing to revoke without a refresh, or when the worktree is not a known lane
        // tree.
        if (refresh is null || _laneSlots.Prepare.FindLaneTree(worktree) is not { } tree) return;
        await _laneSlots.Prepare.RevokeLaneKeyAsync(tree.Project, tree.Lane, refresh.KeyId, ct);
    }

    public async Task<ReviveTurnReport> ReviveTurnAsync(string turnId, string? message, CancellationToken ct)
    {
        var turn = await RequireTurnAsync(turnId, ct);
        // A blank message is replaced with the default text, and the given flag tells the revive
        // path whether the caller supplied its own.
        var given = !string.IsNullOrWhiteSpace(message);
        return await ReviveWorktreeTurnAsync(turn, null!,
            given ? message : ConductorMessages.Text("turn.revive.message#default"), given, ct);
    }

    // Olculen kapanis: once hasat, sonra durdurma; defter satiri kapanir, kullanim yazilir, anahtarlar iptal edilir.
    private async Task<(CloseTurnReport Report, bool Applied)> CloseMeasuredAsync(TurnView view, TurnLedgerEntry? entry,
        TurnTranscriptLoad transcript, bool force, TurnCloseExemptionVerdict? exemption, string closedBy, string reason,
        CancellationToken ct)
    {
        var setup = _sessionHost.SetupForTurn(view);
        // Events are summarized only when the transcript status is "read"; otherwise events is
        // null, which later selects "terminal-tail" as the report's source.
        var events = transcript.Reading.Status == "read" ? Summarize(view.Id, ProducedOnly(transcript.Digest)) : null;
        // Each leg returns its failure text alongside its result, and that text goes into the
        // close message and the report.
        var (harvest, harvestFailure) = await _sessionHost.TryRunLegAsync(_sessionHost.Driver.Harvest(setup, view.Id), "turn.close.harvest.failed", ct);
        var (_, stopFailure) = await _sessionHost.TryRunLegAsync(_sessionHost.Driver.Stop(setup, view.Id), "turn.close.stop.failed", ct);
        TurnUsageSummary? usage = null;
        IReadOnlyList<string>? revoked = null;
        var applied = false;
        // Without a ledger entry nothing is measured, closed or revoked, and applied stays false.
        if (entry is not null)
        {
            // The measurement also covers the sessions this dispatch replaced.
            var measurement = await _sessionHost.MeasureUsageAsync(view.Id, view.SessionId, view.Cwd, view.Lane, view.Target,
                transcript, _ledger.ListReplacedSessions(entry.DispatchId), ct);
            // Applied reports whether MarkClosed took effect for this call.
            applied = _ledger.MarkClosed(entry.DispatchId, _clock.GetUtcNow(), closedBy, exemption?.Arm, reason);
            usage = RecordAndReadUsage(entry.DispatchId, measurement);
            // A phase-bound turn revokes its keys when the review has moved, and issue work does
            // so when the work is closed; any other binding revokes nothing.
            revoked = entry.Bound() switch
            {
                TurnRecordBinding.Phase phase => await RevokeWhenReviewMovedAsync(entry, phase, ct),
                TurnRecordBinding.IssueWork work => await RevokeWhenWorkClosedAsync(entry, work, ct),
                _ => null,
            };
        }
        // The no-work part is derived from the summarized events and appended to the close
        // message.
        var message = CloseMessage(view, transcript.Reading, harvestFailure, stopFailure, exemption) + NoWorkPart(events);
        // A null harvest becomes an empty string before it is capped.
        return (new CloseTurnReport(view.Id, view.Standing, force, CapHarvest(harvest ?? ""), message, harvestFailure,
            stopFailure, events is null ? "terminal-tail" : "transcript-events", transcript.Reading, events, usage,
            exemption?.Arm, revoked), applied);
    }

    // Yeniden baslatmadan sonra build beklemesi: build bitince kayitli mesajin build.job slot'u yazilip tur baslatilir.
    private Task ResumeAwaitingBuildAsync(LaneLaunch setup, string dispatchId, TurnExecutionProfile profile,
        string? stored, string jobId, BuildJobRecord job, CancellationToken ct)
    {
        var entry = _ledger.Find(dispatchId)!;
        // Builds the launch command from the ledger row's session, worktree, intent, project and
        // lane, using whichever profile and body it is given.
        PriroTec.AgentCli.LaunchCommand Args(TurnExecutionProfile p, string body) =>
            TurnLaunchArgs(setup, entry.SessionName, entry.WorktreePath, entry.Intent, entry.Project, entry.Lane, p, body);
        // The stored message gets the build summary inserted; the fallback site is resolved only
        // when it is needed, and an unresolved fallback throws with the dispatch id.
        return LaunchAfterBuildAsync(new TurnVerifyLaunch(dispatchId, entry.SessionName, entry.WorktreePath, jobId, profile,
            setup, (_, summary) => TurnMessageComposer.WithBuildJob(stored ?? "", summary), Args,
            async token => await FallbackPartsAsync(entry, profile, token) is { } parts
                ? new FallbackSite(parts.Item1, entry.WorktreePath, setup, entry.Target, entry.Lane, parts.Item2)
                : throw new InvalidOperationException("turn.profile.fallback.unresolved: " + dispatchId)), ct);
    }

    // Is turu: tutulan dagitim baslatilir, dogum arka planda izlenir; rapor defter satirindan kurulur.
    public async Task<DispatchIssueTurnReport> DispatchIssueTurnAsync(DispatchIssueTurnRequest request, CancellationToken ct)
    {
        // Both lists collect lines from holding the dispatch and from the launch, and both end up
        // in the report.
        List<string> refreshed = [], warnings = [];
        var held = await BeginIssueAsync(request, refreshed, warnings, ct);
        var entry = _ledger.Find(held.DispatchId)!;
        var site = held.Site;
        // The launch returns the birth, the profile actually used and the message actually sent,
        // and the report is built from these rather than from the held values.
        var (birth, profile, message) = await LaunchDispatchNowAsync(held.DispatchId, entry.SessionName, held.Roster, site,
            CurrentProfileOf(entry), held.Message, held.Args, null, held.ComposeMessage, held.LaunchArgs, refreshed, warnings, ct);
        // Permissions are resolved for the "do" intent, using the role of the project and lane.
        var permissions = ResolvePermissions("do", entry.Project, site.Lane, _laneSlots.RoleOf(entry.Project, site.Lane));
        // The report gives the message length and builds the response message from the profile the
        // launch used.
        return new DispatchIssueTurnReport(entry.SessionName, held.DispatchId, site.Lane, site.WorktreePath, entry.Intent,
            entry.IssueRef, request.WorkOrdinal, entry.IssueWorkStage, site.DispatchTarget, site.LaneLaunch.Source,
            site.LaneLaunch.Evidence, held.ReturnSource ?? "", held.JournalChannel, held.SettingsPath ?? "",
            held.PermissionMode ?? "", permissions.AllowedTools, permissions.DisallowedTools, message.Length, birth,
            refreshed, warnings, message, held.Gates.Item1, held.Gates.Item2, held.Gates.Item4, profile.Name,
            NullIfBlank(profile.Model), NullIfBlank(profile.Effort), profile.Source, held.ReturnAddress, held.IdentityAge,
            held.Gates.Item3, profile.Surface, profile.Slot, profile.FallbackReason, permissions.AllowedSources,
            held.WaitCommand, entry.LaneSelection)
        {
            ResponseMessage = held.ComposeResponse(profile),
        };
    }

    /// <summary>
    /// The fallback slot is derived from the profile, and the language contributes both its value
    /// and its user.
    /// </summary>
    private static TurnIssueMessageInput IssueMessageInput(string project, IssueWork work, string lane, string worktreePath,
        TurnReturn returnLeg, DispatchIssueTurnRequest request, TurnExecutionProfile profile, TurnLanguage language) =>
        new(project, work.IssueRef, work.Ordinal, work.Stage, lane, worktreePath, returnLeg, request.Delta,
            request.Environment, TurnLaneSlots.FallbackSlot(profile), language.Value, language.User);

    // Bir is (issue) ayni anda tek acik turla calisilir.
    private static void RequireIssueFree(string project, string issueRef, IReadOnlyList<TurnLedgerEntry> open)
    {
        // Project and issue ref are compared ignoring case, so "abc-1" in "proj" conflicts with
        // "ABC-1" in "PROJ"; the first occupant found is named in the error.
        if (open.FirstOrDefault(e => string.Equals(e.IssueRef, issueRef, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Project, project, StringComparison.OrdinalIgnoreCase)) is { } occupant)
            throw TurnErrors.IssueBusy(issueRef, $"{occupant.SessionName} ({occupant.DispatchId})");
    }

    // Yerel profilin teslim yolu yok: is turu yalniz frontier profille acilir.
    private static TurnExecutionProfile RequireFrontier(TurnExecutionProfile profile) =>
        profile.IsLocal ? throw TurnErrors.IssueProfileLocal(profile.Describe()) : profile;
}
