using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>
/// Oturum maliyeti gonderim kuyrugunu isleyen parca (<c>task_session-cost-transport_0002</c>).
/// Kuyrugu <see cref="ISessionCostStore"/> tutar; her tarama oylumu degismis oturumlari kuyruga koyar,
/// bekleyen satirlar icin yuk olusturur, konuya gore <c>Upsert</c> eder ya da eski konudan geri alir.
///
/// Onay alinmayan gonderim damgalanmaz; tekrar tekrar reddedilen satir DEAD-LETTER'a tasinir.
/// 403 alan route o tarama boyunca park edilir.
/// </summary>
public sealed class SessionCostSender
{
    private readonly ITurnLedger ledger;
    private readonly ISessionCostStore store;
    private readonly IWorkFolderStore folders;
    private readonly ISessionCostClient client;
    private readonly Microsoft.Extensions.Logging.ILogger<SessionCostSender> logger;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider clock;
    private IReadOnlyList<SessionCostParkedRoute> lastParked = Array.Empty<SessionCostParkedRoute>();

    public SessionCostSender(ITurnLedger ledger, ISessionCostStore store, IWorkFolderStore folders, ISessionCostClient client,
        Microsoft.Extensions.Logging.ILogger<SessionCostSender> logger, TimeProvider? timeProvider = null)
    {
        this.ledger = ledger;
        this.store = store;
        this.folders = folders;
        this.client = client;
        this.logger = logger;
        this.clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Kuyruk deposu.</summary>
    public ISessionCostStore Store => store;

    /// <summary>Kuyruk durumu; son taramada park edilen route'lar eklenmis olarak.</summary>
    public SessionCostOutboxStatus Status() => this.store.Status() with { ParkedRoutes = Volatile.Read(ref lastParked) };

    /// <summary>Tek tarama (elde tetik): sinir ili, gonderimler, red/route/ag raporu.</summary>
    public async Task<TurnSummarySweepReport> SweepAsync(CancellationToken ct = default)
    {
        await this.gate.WaitAsync(ct);
        var parked = new Dictionary<string, SessionCostParkedRoute>(StringComparer.Ordinal);
        try
        {
            var sets = this.ledger.ListSessionSets();
            var workFolders = this.folders.List();
            var fingerprint = SessionCostComposer.FolderFingerprint(workFolders);
            store.EnqueueStale(sets, fingerprint, this.clock.GetUtcNow());
            var attempted = 0;
            var sent = 0;
            var failed = 0;
            foreach (var item in this.store.ListPending(200))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var handled = await this.HandleAsync(item, sets, workFolders, fingerprint, parked, ct);
                    if (handled.ParkedRoute is { } parkedRoute)
                    {
                        var prior = parked[parkedRoute];
                        parked[parkedRoute] = prior with { Deferred = prior.Deferred + 1 };
                        this.store.MarkParked(item.SessionId, $"route park edildi ({parkedRoute}): {prior.Error}", this.clock.GetUtcNow());
                        continue;
                    }
                    attempted++;
                    var r = handled.Result;
                    var projectKey = handled.Project;
                    var turns = handled.Turns;
                    if (r.Outcome == TurnSummarySendOutcome.Accepted)
                    {
                        // Damga versioni: gonderim baslarken kuyruktan okunan — marklanirken kuyruk degistiyse dokunmaz, sessizce yenilenmesin diye.
                        if (this.store.MarkSent(item.SessionId, item.Version, r.Status, projectKey, turns, handled.Folders, this.clock.GetUtcNow()))
                        {
                            sent++;
                        }
                        continue;
                    }
                    var error = r.Error ?? r.Outcome.ToString();
                    failed++;
                    if (r is { Outcome: TurnSummarySendOutcome.Forbidden, HttpStatus: 403 }
                        && handled.Route is { } wrongRoute)
                    {
                        // Yanlis route (task_session-cost-transport_0004 §9 maddesi 1): 403 YANLIS route'un yanitidir —
                        // route park edilir, oturum marklanir ki pompa TUR BASINA tekrar vurmasin; ayni taramada
                        // kalan route'lara denemeye DEVAM edilir.
                        parked[wrongRoute] = new SessionCostParkedRoute(wrongRoute, error, this.clock.GetUtcNow(), 0);
                        this.store.MarkFailed(item.SessionId, error, this.clock.GetUtcNow());
                        this.logger.LogWarning("Oturum maliyeti route'u 403 aldi ({Route}, {SessionId}); route bu taramada park edildi, diger route'lar suruyor: {Error}", wrongRoute, item.SessionId, error);
                        continue;
                    }
                    if (r.Outcome == TurnSummarySendOutcome.Rejected)
                    {
                        // Oturum maliyeti tek satirlik birim: red KALICI anlamina gelir.
                        if (this.store.MarkRejected(item.SessionId, error, this.clock.GetUtcNow(), 5))
                        {
                            this.logger.LogError("Oturum maliyeti {Max}. kez reddedildi ({SessionId}); satir DEAD-LETTER'a dustu: {Error}", 5, item.SessionId, error);
                            continue;
                        }
                        this.logger.LogWarning("Oturum maliyeti reddedildi ({SessionId}); satir kuyrukta kaldi: {Error}", item.SessionId, error);
                        continue;
                    }
                    this.store.MarkFailed(item.SessionId, error, this.clock.GetUtcNow());
                    this.logger.LogWarning("Oturum maliyeti gonderimi durdu ({Outcome}, {SessionId}); satirlar kuyrukta kaldi: {Error}", r.Outcome, item.SessionId, error);
                    return new TurnSummarySweepReport(attempted, sent, failed, $"{r.Outcome}: {error}");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Satir-uclu hata (task_session-cost-transport_0005 surucu karari): garip satir taramayi
                    // OLDURMEZ — satir hata olarak isaretlenir (dead-letter esigi bunu yakalar), tarama devam eder.
                    attempted++;
                    failed++;
                    this.MarkRowFailure(item.SessionId, ex);
                }
            }
            return new TurnSummarySweepReport(attempted, sent, failed, Stopped: null);
        }
        finally
        {
            // Bu taramada park edilen route'lar status icin donduruluyor.
            Volatile.Write(ref this.lastParked, parked.Values.OrderBy(p => p.Route, StringComparer.Ordinal).ToList());
            this.gate.Release();
        }
    }

    /// <summary>Gonderilecek her satir icin tek karar. <c>ParkedRoute</c> doluysa gonderim ATLANDI —
    /// backoff'ta BEKLEMEYEN sebep (task_session-cost-transport_0004 §9): hata marki yazilmaz, tarama ilerler.</summary>
    private async Task<Handled> HandleAsync(SessionCostOutboxItem item, TurnSessionSets sets,
        IReadOnlyList<WorkFolder> workFolders, string fingerprint, IReadOnlyDictionary<string, SessionCostParkedRoute> parked, CancellationToken ct)
    {
        if (sets.TurnSessions.Contains(item.SessionId))
        {
            if (item.SentProject is null)
            {
                return Local("excluded");
            }
            if (parked.ContainsKey(item.SentProject))
            {
                return Parked(item.SentProject);
            }
            var r = await this.client.WithdrawAsync(item.SentProject, item.SessionId, ct);
            return new Handled(r, null, null, item.SentProject);
        }
        var transcripts = store.ListSessionTranscripts(item.SessionId);
        var coordinatorTurns = sets.CoordinatorTurns.TryGetValue(item.SessionId, out var turnCount) ? turnCount : 0;
        var payload = SessionCostComposer.Compose(item.SessionId, transcripts, coordinatorTurns);
        if (payload is null)
        {
            // Bilinen token/maliyet tasiyan kare yok (task_session-cost-transport_0002 §4).
            if (item.SentProject is null)
            {
                return Local("empty", turns: item.SentTurnsDriven);
            }
            if (parked.ContainsKey(item.SentProject))
            {
                return Parked(item.SentProject);
            }
            var r = await this.client.WithdrawAsync(item.SentProject, item.SessionId, ct);
            return new Handled(r, null, null, item.SentProject);
        }
        // Satir siniri asilirsa istek gonderilmeden kalici red olarak donulur: ayni girdiyle tekrar
        // gonderim ayni sonucu uretir.
        if (payload.Rows.Count > 500)
        {
            return new Handled(new TurnSummarySendResult(TurnSummarySendOutcome.Rejected,
                Error: $"satir siniri: oturum {payload.Rows.Count} (gun, kaynak, model) satiri tasiyor, agent-ops oturum basina " +
                    $"en fazla {500} kabul eder (max_items); istek gonderilmedi"), null, null, null);
        }
        // Konu atfi: once ana transcriptin cwd'si, yoksa cwd'si olan ilk transcript.
        var primaryCwd = transcripts.FirstOrDefault(t => t.Kind == "main")?.Cwd
            ?? transcripts.FirstOrDefault(t => t.Cwd is not null)?.Cwd;
        var attribution = SessionCostComposer.Attribute(primaryCwd, sets.CoordinatorProjects.GetValueOrDefault(item.SessionId), workFolders);
        var target = attribution.Project;
        var folderMark = attribution.FolderRule ? fingerprint : "-";

        if (item.SentProject is not null && !string.Equals(item.SentProject, target, StringComparison.Ordinal) && parked.ContainsKey(item.SentProject))
        {
            return Parked(item.SentProject);
        }
        if (target is not null && parked.ContainsKey(target))
        {
            return Parked(target);
        }
        if (item.SentProject is not null && !string.Equals(item.SentProject, target, StringComparison.Ordinal))
        {
            var withdraw = await this.client.WithdrawAsync(item.SentProject, item.SessionId, ct);
            if (withdraw.Outcome != TurnSummarySendOutcome.Accepted)
            {
                return new Handled(withdraw, null, null, item.SentProject);
            }
            this.store.RecordWithdrawn(item.SessionId);
        }
        if (target is null)
        {
            return Local(SessionCostOutcomes.Unscoped(attribution.UnscopedReason), turns: payload.TurnsDriven) with { Folders = folderMark };
        }
        var upserted = await this.client.UpsertAsync(target, payload, ct);
        return new Handled(upserted, target, payload.TurnsDriven, target, Folders: folderMark);
    }

    private static Handled Local(string status, string? project = null, int? turns = null) =>
        new(new TurnSummarySendResult(TurnSummarySendOutcome.Accepted, Status: status), project, turns, null);

    private static Handled Parked(string route) => new(null, null, null, null, ParkedRoute: route);

    /// <summary>Satir-ucta istisna (task_session-cost-transport_0005 surucu karari): satir hata olarak isaretlenir,
    /// tarama devam eder. Kuyruga yazma ayri korunur.</summary>
    private void MarkRowFailure(string sessionId, Exception ex)
    {
        var error = "tarama hatasi: " + ex.GetType().Name + ": " + ex.Message;
        this.logger.LogError(ex, "Oturum maliyeti satiri islenemedi ({SessionId}); satir kuyrukta kaldi, tarama suruyor.", sessionId);
        try
        {
            store.MarkFailed(sessionId, error, this.clock.GetUtcNow());
        }
        catch (Exception markEx)
        {
            // Kuyruga yazma da basarisiz oldu: tarama satira takilmasin.
            this.logger.LogError(markEx, "Oturum maliyeti satirinin hatasi kuyruga YAZILAMADI ({SessionId}): {Error}", sessionId, error);
        }
    }

    /// <summary>Tek satirin karari: <see cref="Result"/> null ise satir park edilmis bir route'a dustu ve
    /// gonderim yapilmadi.</summary>
    private sealed record Handled(TurnSummarySendResult? Result, string? Project, int? Turns, string? Route,
        string? ParkedRoute = null, string? Folders = null);
}
