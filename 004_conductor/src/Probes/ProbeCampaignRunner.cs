/*
 * Moves a probe campaign forward one step at a time. For each step it asks the planner what comes
 * next, creates a queued run, polls for the GPU lock, hands the run to the run runner and writes
 * the run's outcome back into the campaign's step list, looping until the planner returns no step.
 * Calls to Advance for the same campaign id share one flight, guarded by a lock; a call made while
 * a flight is running sets a flag so the loop does one more pass rather than starting a second
 * loop. Exceptions become a Failed campaign with a coded reason, while cancellation during
 * shutdown marks a Running campaign Interrupted. When a campaign completes, or a non-canary step
 * is about to start, an arm's ceiling is frozen from its canary run through the envelope writer.
 */
using System.Text.Json;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Probes;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Kampanyayi adim adim ilerletir: siradaki adimi secer, GPU kilidini bekler,
/// kosuyu baslatir ve sonucunu kampanyaya yazar.
/// </summary>
public sealed class ProbeCampaignRunner : IShutdownDrain
{
    private readonly IProbeCampaignStore campaigns;
    private readonly IProbeRunStore runs;
    private readonly IProbeRunStepStore steps;
    private readonly ProbeRunRunner runRunner;
    private readonly GpuResourceLock gpuLock;
    private readonly ProbeJobRegistry jobs;
    private readonly MeasuredCeilingReader ceilings;
    private readonly IEnvelopeProfileStore envelopes;
    /// <summary>
    /// Its Stopping token is tied to application shutdown and is passed to every GPU wait and run
    /// execution; DrainAsync delegates to it.
    /// </summary>
    private readonly BackgroundRuns flightRuns;

    /// <summary>
    /// Bir adimin GPU kilidi icin bekleyecegi en uzun sure.
    /// </summary>
    public static readonly TimeSpan DefaultGpuWait = TimeSpan.FromHours(12);

    /// <summary>
    /// GPU kilidini yoklama araligi.
    /// </summary>
    public static readonly TimeSpan DefaultGpuPoll = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Reason texts built with these codes are prefixed with the code itself, for example
    /// "probe.campaign.advance.failed: ...", so the stored text names its code.
    /// </summary>
    public const string AdvanceFailedCode = "probe.campaign.advance.failed";
    public const string GpuWaitTimeoutCode = "probe.campaign.gpu.wait.timeout";

    /// <summary>
    /// Built fresh on every access from the message table, so each campaign gets its own reason
    /// value.
    /// </summary>
    private static CampaignReason ShutdownInterrupted
        => CampaignReason.Of(CodedText.Of("probe.campaign.shutdown.interrupted", ConductorMessages.Text("probe.campaign.shutdown.interrupted")));

    /// <summary>
    /// Sunucu kapanirken calisan kampanyaya yazilan gerekce metni.
    /// </summary>
    public static string ShutdownInterruptedReason => ShutdownInterrupted.Text;

    private readonly ILogger log;
    private readonly TimeSpan gpuWaitLimit;
    private readonly TimeSpan gpuPollInterval;
    /// <summary>
    /// Guards the flights dictionary and every read or write of Flight.Again. Ordinal keys mean ids
    /// that differ only in case are separate flights.
    /// </summary>
    private readonly object flightSync = new();
    private readonly Dictionary<string, Flight> flights = new(StringComparer.Ordinal);

    /// <summary>
    /// Bir kampanyanin ucusu: suren gidis ve ardindan bir tur daha gerekip gerekmedigi.
    /// </summary>
    private sealed class Flight
    {
        /// <summary>
        /// Starts as a completed task so the field is never null before Advance assigns the real
        /// flight task.
        /// </summary>
        public Task Task = Task.CompletedTask;
        /// <summary>
        /// Set by Advance when a call arrives during a pass; FlyAsync reads and clears it under
        /// flightSync after each pass.
        /// </summary>
        public bool Again;
    }

    public ProbeCampaignRunner(
        IProbeCampaignStore campaigns,
        IProbeRunStore runs,
        IProbeRunStepStore steps,
        ProbeRunRunner runRunner,
        GpuResourceLock gpuLock,
        ProbeJobRegistry jobs,
        MeasuredCeilingReader ceilings,
        IEnvelopeProfileStore envelopes,
        ILogger<ProbeCampaignRunner>? logger = null,
        TimeSpan? gpuWait = null,
        TimeSpan? gpuPoll = null,
        IHostApplicationLifetime? lifetime = null)
    {
        this.campaigns = campaigns;
        this.runs = runs;
        this.steps = steps;
        this.runRunner = runRunner;
        this.gpuLock = gpuLock;
        this.jobs = jobs;
        this.ceilings = ceilings;
        this.envelopes = envelopes;

        // Sunucu kapanirken ucustaki kampanyalar durma belirtecini gorsun.
        this.flightRuns = new BackgroundRuns(lifetime?.ApplicationStopping ?? CancellationToken.None);
        // Missing optional arguments fall back to a no-op logger and the default 12-hour wait and
        // 5-second poll.
        log = logger ?? NullLogger<ProbeCampaignRunner>.Instance;
        gpuWaitLimit = gpuWait ?? DefaultGpuWait;
        gpuPollInterval = gpuPoll ?? DefaultGpuPoll;
    }

    /// <summary>Kapanis drenaj hedefi (<see cref="IShutdownDrain"/>).</summary>
    public Task DrainAsync(CancellationToken cancellationToken)
        => flightRuns.DrainAsync(cancellationToken);

    /// <summary>
    /// Bu kampanya zaten ucuyorsa <see cref="Flight.Again"/> isaretler ve
    /// AYNI <see cref="Task"/>a baglar. Aksi halde yeni sefer kurar.
    /// </summary>
    /// <returns>Bu gidisin bitisi; arayan onu beklemek zorundadir.</returns>
    public Task Advance(string campaignId)
    {
        // Okuma ve kayit adimi lock icinde: eszamanli iki cagri ayni gidisi paylasir.
        lock (flightSync)
        {
            // Lookup and registration happen under one lock, so two concurrent callers can never
            // both start a flight for the same campaign.
            if (flights.TryGetValue(campaignId, out var existing))
            {
                // Asks for another pass instead of a parallel one, so changes made after the
                // current pass has read the campaign are still acted on. The returned task covers
                // that extra pass, because it is the same loop.
                existing.Again = true;
                return existing.Task;
            }

            // The entry is stored before the flight starts, so any caller that takes the lock next
            // finds it and joins.
            var flight = new Flight();
            flights[campaignId] = flight;
            flight.Task = flightRuns.Run(_ => FlyAsync(campaignId, flight));
            return flight.Task;
        }
    }

    /// <summary>
    /// Runs guarded passes until no new request arrived during the last one. Example: call A starts
    /// a flight, call B arrives mid-pass and sets Again, a second pass runs, and the entry is then
    /// removed; a call C after that starts a fresh flight.
    /// </summary>
    private async Task FlyAsync(string campaignId, Flight flight)
    {
        try
        {
            while (true)
            {
                await AdvanceGuardedAsync(campaignId);

                // This check and the removal share Advance's lock, so every caller either sets
                // Again before the check or finds no entry and starts a new flight. No request is
                // lost.
                lock (flightSync)
                {
                    if (flight.Again)
                    {
                        flight.Again = false;
                        continue;
                    }

                    flights.Remove(campaignId);
                    break;
                }
            }

            // Reached only on normal exit, after this flight's entry has been removed.
            OnLandedForTest?.Invoke(campaignId);
        }
        finally
        {
            // Cleans up if the loop exits through an exception. The reference check matters
            // because, once the entry is removed inside the loop, a new Advance may already have
            // registered a newer flight under the same id.
            lock (flightSync)
            {
                // Yalnizca bu gidisin kaydini sil.
                if (flights.TryGetValue(campaignId, out var current)
                    && ReferenceEquals(current, flight))
                {
                    flights.Remove(campaignId);
                }
            }
        }
    }

    /// <summary>
    /// Test koprusu: kampanyanin gidisi bittiginde cagrilir. Uretimde <c>null</c>.
    /// </summary>
    internal Action<string>? OnLandedForTest { get; set; }

    /// <summary>
    /// Turns every exception from a pass into campaign state, so the flight's task does not fault.
    /// Cancellation counts as shutdown only while the Stopping token is set; any other cancellation
    /// is treated as a failure.
    /// </summary>
    private async Task AdvanceGuardedAsync(string campaignId)
    {
        try
        {
            await AdvanceAsync(campaignId);
        }
        catch (OperationCanceledException) when (flightRuns.Stopping.IsCancellationRequested)
        {
            MarkInterruptedByShutdown(campaignId);
        }
        catch (Exception ex)
        {
            // A GPU wait timeout keeps the coded payload carried by its exception. Any other
            // exception becomes an advance-failed reason carrying the exception type name and
            // message as parameters.
            var reason = ex is CampaignGpuWaitTimeoutException timeout
                ? GpuWaitTimeoutText(timeout)
                : CodedText.Of(
                    AdvanceFailedCode,
                    $"{AdvanceFailedCode}: " + ConductorMessages.Text(
                        "probe.campaign.advance.failed#advance",
                        ("type", ex.GetType().Name),
                        ("error", ex.Message)),
                    ("type", ex.GetType().Name),
                    ("error", ex.Message));

            log.LogError(ex, "Kampanya ilerletmesi dustu ({CampaignId}): {Reason}", campaignId, reason.Text);
            try
            {
                // The campaign is read again because the failed pass may already have written it;
                // a deleted campaign is left alone.
                var current = campaigns.Get(campaignId);
                if (current is not null)
                {
                    campaigns.Upsert(current.WithReason(CampaignReason.Of(reason)) with
                    {
                        Status = CampaignStatus.Failed,
                        UpdatedAt = DateTimeOffset.UtcNow
                    });
                }
            }
            catch (Exception markEx)
            {
                // Isaret yazilamiyorsa kampanya son yazilan halinde kalir; log bunu gosterir.
                log.LogError(markEx, "Kampanya {CampaignId} Failed olarak YAZILAMADI; kayit son yazilan durumda kaldi: {Reason}", campaignId, reason.Text);
            }
        }
    }

    /// <summary>
    /// Only Text is replaced, prefixed with the timeout code; the code and parameters from the
    /// exception are kept.
    /// </summary>
    private static CodedText GpuWaitTimeoutText(CampaignGpuWaitTimeoutException timeout)
    {
        return timeout.Coded with { Text = $"{GpuWaitTimeoutCode}: " + timeout.Message };
    }

    /// <summary>
    /// Kapanista hala <c>Running</c> olan kampanyayi <c>Interrupted</c> olarak isaretler.
    /// </summary>
    private void MarkInterruptedByShutdown(string campaignId)
    {
        try
        {
            var current = campaigns.Get(campaignId);
            // Only a Running campaign is changed, so a campaign already Completed or Failed keeps
            // its status; a missing campaign is skipped.
            if (current?.Status == CampaignStatus.Running)
            {
                campaigns.Upsert(current.WithReason(ShutdownInterrupted) with
                {
                    Status = CampaignStatus.Interrupted,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
            }
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Kampanya {CampaignId} kapanista interrupted olarak YAZILAMADI.", campaignId);
        }
    }

    /// <summary>
    /// Each iteration re-reads the campaign, asks the planner for a decision, and either writes a
    /// final status and returns or runs one step and loops.
    /// </summary>
    public async Task AdvanceAsync(string campaignId)
    {
        while (true)
        {
            // Checked at the top of every iteration, so no new step starts once shutdown has been
            // requested.
            if (flightRuns.Stopping.IsCancellationRequested)
            {
                MarkInterruptedByShutdown(campaignId);
                return;
            }
            var campaign = campaigns.Get(campaignId);
            if (campaign is null)
            {
                return;
            }

            // The planner gets the ungradable count of the gating canary run, the latest measured
            // ceiling for the model, and the content hash of the model's load config, located with
            // both optional arguments null.
            var decision = ProbeCampaignPlanner.Next(
                campaign,
                CanaryBlocked(campaign),
                ceilings.Latest(campaign.ModelKey),
                LoadConfigProbe.Locate(campaign.ModelKey, null, null).ContentHash);
            if (decision.NextStep is not { } step)
            {
                // When the planner keeps the reason, only the status is written and the stored
                // StatusReason is left as it is; nothing is written if the status is unchanged.
                if (decision.KeepsReason)
                {
                    if (decision.Status != campaign.Status)
                    {
                        campaigns.Upsert(campaign with { Status = decision.Status, UpdatedAt = DateTimeOffset.UtcNow });
                    }

                    return;
                }

                var reason = decision.Reason;
                // Freezing happens only on the transition into Completed, so later passes over an
                // already completed campaign do not freeze again. Arms with no canary or no canary
                // run give null, and OfType drops those.
                if (reason is not null
                    && decision.Status == CampaignStatus.Completed
                    && campaign.Status != CampaignStatus.Completed)
                {
                    // Tamamlanirken her kolun tavani dondurulur; notlar gerekceye eklenir.
                    var notes = ProbeCampaignPlanner.ArmsOf(campaign)
                        .Select(arm => FreezeArm(campaign, arm))
                        .OfType<CodedText>()
                        .ToList();
                    reason = reason.With(notes);
                }

                // Writes only when the status or reason text changed, so idle passes do not keep
                // bumping UpdatedAt.
                if (decision.Status != campaign.Status || reason?.Text != campaign.StatusReason)
                {
                    campaigns.Upsert(campaign.WithReason(reason) with
                    {
                        Status = decision.Status,
                        UpdatedAt = DateTimeOffset.UtcNow
                    });
                }

                return;
            }

            // Runs before the step starts, so a non-canary step begins only after its arm's
            // ceiling has been written from the canary.
            FreezeEnvelopeIfCanaryPassed(campaign, step);
            var runId = await RunStepAsync(campaign, step);
            // The run is read again after execution so the recorded step has its final status,
            // result class and config hash; the loop then asks the planner again.
            RecordStep(campaignId, step, runs.Get(runId), runId);
        }
    }

    /// <summary>
    /// Kanarya olmayan bir adimdan once, adimin kolunun tavanini
    /// <see cref="CanaryEnvelopeWriter"/> ile dondurur.
    /// </summary>
    private void FreezeEnvelopeIfCanaryPassed(ProbeCampaignRecord campaign, CampaignStepRole step)
    {
        // A canary step is what produces the ceiling, so there is nothing to freeze yet.
        if (CampaignArms.IsCanary(step))
        {
            return;
        }

        var arm = CampaignArms.ArmOf(step);
        if (arm is null)
        {
            return;
        }

        FreezeArm(campaign, arm);
    }

    /// <summary>
    /// Bir kolun kanarya kosusuna gore tavanini yazar ve notu kosunun uyarilarina ekler.
    /// Kolun kanaryasi yoksa veya kanarya kosmadiysa <c>null</c>.
    /// </summary>
    private CodedText? FreezeArm(ProbeCampaignRecord campaign, string arm)
    {
        // Returns null for arms that have no canary role.
        if (CampaignArms.CanaryOf(arm) is not CampaignStepRole canaryRole)
        {
            return null;
        }

        var canary = campaign.Steps.FirstOrDefault(s => s.Role == canaryRole);
        var canaryRunId = canary?.RunId;
        if (string.IsNullOrEmpty(canaryRunId))
        {
            return null;
        }

        var run = runs.Get(canaryRunId);
        // Counts the canary run's steps whose outcome is "Ungradable", ignoring case, the same
        // count CanaryBlocked passes to the planner.
        var ungradable = steps.ByRun(canaryRunId).Count(s => string.Equals(s.Outcome, "Ungradable", StringComparison.OrdinalIgnoreCase));
        var outcome = CanaryEnvelopeWriter.TryWrite(campaign, arm, canary, run, ungradable, envelopes, DateTimeOffset.UtcNow);
        // If the envelope was already written or the run is missing, no warning is appended, but
        // the coded note is still returned so the completion reason can include it.
        if (outcome.AlreadyWritten || run is null)
        {
            return outcome.Coded;
        }

        // Compared with the notes already in the warnings JSON, so repeated freezes add the note
        // only once.
        if (!ReadWarnings(run.WarningsJson).Contains(outcome.Note))
        {
            runs.Update(ProbeRunPersistence.AppendWarningParts(run, [outcome.Coded.Part("warnings", null)]));
        }

        return outcome.Coded;
    }

    /// <summary>
    /// Empty, blank, malformed or JSON-null input all give an empty list, so a bad warnings field
    /// never blocks the append.
    /// </summary>
    private static List<string> ReadWarnings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Kapi tutan kanarya kosusunda derecelendirilemeyen adim sayisi; kanarya yoksa 0.
    /// </summary>
    private int CanaryBlocked(ProbeCampaignRecord campaign)
    {
        // Zero both when the planner names no gating canary and when that canary has not yet been
        // given a run id.
        if (ProbeCampaignPlanner.GatingCanary(campaign) is not CampaignStepRole role)
        {
            return 0;
        }

        var step = campaign.Steps.FirstOrDefault(s => s.Role == role);
        var runId = step?.RunId;
        if (string.IsNullOrEmpty(runId))
        {
            return 0;
        }

        return steps.ByRun(runId).Count(s => string.Equals(s.Outcome, "Ungradable", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Kosunun ilk eksen sonucunun sinifi; sonuc yoksa veya okunamazsa <c>null</c>.
    /// </summary>
    private static string? ResultClassOf(ProbeRunRecord? run)
    {
        // Reads only the first element's "outcome"; a value that does not parse as
        // RunbookOutcomeClass is mapped as Failed.
        var json = run?.AxisResultsJson;
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
            {
                return null;
            }

            string? outcome = root[0].TryGetProperty("outcome", out var prop) ? prop.GetString() : null;
            return outcome is null ? null : ProbeOutcomeMapper.ToRegisterClass(
                Enum.TryParse<RunbookOutcomeClass>(outcome, out var parsed) ? parsed : RunbookOutcomeClass.Failed);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Kosunun disk yukleme yapilandirmasindaki <c>contentHash</c>; yoksa <c>null</c>.
    /// </summary>
    private static string? DiskConfigHashOf(ProbeRunRecord? run)
    {
        // A missing key or a non-string contentHash gives null, as does unparsable JSON.
        var json = run?.DiskLoadConfigJson;
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            return root.TryGetProperty("contentHash", out var hash) && hash.ValueKind == JsonValueKind.String
                ? hash.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the campaign again, replaces the step for this role, and keeps that step's earlier
    /// OperatorDecision. The run status is stored lowercased, and steps are sorted by the planner's
    /// order. Example: with steps [A, B], recording B again gives [A, new B]. A role that is not in
    /// the order gets index -1 and sorts first.
    /// </summary>
    private void RecordStep(string campaignId, CampaignStepRole role, ProbeRunRecord? run, string runId)
    {
        var current = campaigns.Get(campaignId);
        if (current is null)
        {
            return;
        }

        var existing = current.Steps.FirstOrDefault(s => s.Role == role);
        var steps = current.Steps
            .Where(s => s.Role != role)
            .Append(new CampaignStep(
                role,
                runId,
                run?.Status.ToString().ToLowerInvariant(),
                ResultClassOf(run),
                DiskConfigHashOf(run),
                existing?.OperatorDecision,
                run?.ContextLength))
            .OrderBy(s => ProbeCampaignPlanner.Order(current).ToList().IndexOf(s.Role))
            .ToList();

        campaigns.Upsert(current with { Steps = steps, UpdatedAt = DateTimeOffset.UtcNow });
    }

    private async Task<string> RunStepAsync(ProbeCampaignRecord campaign, CampaignStepRole role)
    {
        var setup = CampaignSetup.Read(campaign.SetupJson);
        // A role with no arm falls back to the "review" arm's budget and fixture version.
        var arm = CampaignArms.ArmOf(role) ?? "review";
        var budget = setup.BudgetOf(arm);
        var now = DateTimeOffset.UtcNow;
        // Only canary roles get the arm's canary cases; other roles pass null.
        var hiddenFixtureValidationCases = CampaignArms.IsCanary(role) ? setup.CanaryCasesOf(arm) : null;
        var run = new ProbeRunRecord(
            Id: Guid.NewGuid().ToString("n"),
            ModelKey: campaign.ModelKey,
            Status: ProbeRunStatus.Queued,
            PlanType: ProbePlanType.NewCandidate,
            Axes: [CampaignStepAxes.Of(role)],
            RepoRoot: null,
            BaseUrl: setup.BaseUrl,
            null, null, null, null, null, null, null, null,
            CreatedAt: now,
            UpdatedAt: now,
            CompletedAt: null,
            ContextLength: budget.ContextLength,
            DeclaredContextTokens: budget.DeclaredContext,
            MaxOutputTokens: budget.MaxOutput,
            SamplingDeclared: campaign.SamplingDeclared,
            Cases: hiddenFixtureValidationCases,
            Kind: "axis")
        {
            FixtureVersionId = setup.FixtureVersionOf(arm)
        };
        // Inserted first so the campaign step can point at a real run id, even if a later step
        // fails.
        runs.Insert(run);

        // Kosu devredilmeden once bir adim patlarsa queued kosu kapatilir ve kilit birakilir.
        var gpuAcquired = false;
        try
        {
            // Recording before the GPU wait lets the campaign show the queued run for as long as
            // the wait lasts, up to twelve hours by default.
            RecordStep(campaign.Id, role, run, run.Id);
            gpuAcquired = await AcquireGpuAsync(campaign, role, run.Id);
            jobs.Create(run.Id);
        }
        catch (Exception ex)
        {
            if (gpuAcquired)
            {
                // Released only if this code acquired it; when AcquireGpuAsync throws, there is
                // nothing to release.
                gpuLock.Release();
            }

            AbandonQueuedRun(campaign.Id, role, run, ex);
            // Rethrown so AdvanceGuardedAsync marks the campaign Failed, or Interrupted on
            // shutdown.
            throw;
        }

        // Once handed off here, exceptions from the run no longer go through AbandonQueuedRun.
        await runRunner.ExecuteAsync(run.Id, flightRuns.Stopping);
        return run.Id;
    }

    /// <summary>
    /// GPU kilidini alana kadar yoklar; sure dolarsa
    /// <see cref="CampaignGpuWaitTimeoutException"/> firlatir.
    /// </summary>
    private async Task<bool> AcquireGpuAsync(ProbeCampaignRecord campaign, CampaignStepRole role, string runId)
    {
        // Returns true once the lock is taken, or throws; it never returns false. The limit is
        // checked only after a failed attempt, so even a zero limit gets one try. With the
        // defaults that is about 12 × 3600 / 5 = 8640 polls.
        var started = DateTimeOffset.UtcNow;
        using (gpuLock.EnterWaiting())
        {
            while (!gpuLock.TryAcquire(GpuLockHolder.Of("campaign-step", runId, campaign.ModelKey, role.ToString(), role.ToString(), DateTimeOffset.UtcNow)))
            {
                if (DateTimeOffset.UtcNow - started >= gpuWaitLimit)
                {
                    var holder = gpuLock.Snapshot().Holder;
                    var holderPart = holder is not null
                        ? ConductorMessages.Text(
                            "probe.campaign.gpu.wait.timeout#part.holder",
                            ("kind", holder.Kind),
                            ("id", holder.Id),
                            ("at", holder.AcquiredAt.ToString("O")))
                        : ConductorMessages.Text("probe.campaign.gpu.wait.timeout#part.holder.unknown");

                    throw new CampaignGpuWaitTimeoutException(
                        CodedText.Of(
                            GpuWaitTimeoutCode,
                            ConductorMessages.Text(GpuWaitTimeoutCode, ("role", role), ("limit", gpuWaitLimit), ("holder", holderPart)),
                            ("role", role.ToString()),
                            ("limitSeconds", gpuWaitLimit.TotalSeconds),
                            ("holderKind", holder?.Kind),
                            ("holderId", holder?.Id),
                            ("holderAt", holder?.AcquiredAt)));
                }

                // Shutdown cancels this delay with an OperationCanceledException, which
                // RunStepAsync passes to AbandonQueuedRun.
                await Task.Delay(gpuPollInterval, flightRuns.Stopping);
            }
        }

        return true;
    }

    /// <summary>
    /// Devredilemeyen queued kosuyu kapatir: kapanista iptal edildi, aksi halde
    /// failed olarak yazar ve adimi kampanyaya isler.
    /// </summary>
    private void AbandonQueuedRun(string campaignId, CampaignStepRole role, ProbeRunRecord run, Exception cause)
    {
        try
        {
            // Prefers the stored run, since it may have changed after insertion; falls back to the
            // in-memory record.
            var current = runs.Get(run.Id) ?? run;
            // Only cancellation seen while shutdown is in progress counts as a shutdown cancel;
            // anything else marks the run failed with a coded reason.
            if (cause is OperationCanceledException && flightRuns.Stopping.IsCancellationRequested)
            {
                runs.Update(ProbeRunPersistence.MarkShutdownCancelled(current));
            }
            else
            {
                var reason = cause is CampaignGpuWaitTimeoutException timeout
                    ? GpuWaitTimeoutText(timeout)
                    : CodedText.Of(
                        AdvanceFailedCode,
                        $"{AdvanceFailedCode}: " + ConductorMessages.Text(
                            "probe.run.handoff.failed",
                            ("type", cause.GetType().Name),
                            ("error", cause.Message)),
                        ("type", cause.GetType().Name),
                        ("error", cause.Message));
                runs.Update(ProbeRunPersistence.MarkFailed(current, reason));
            }

            // The run is read again so the campaign step shows its final cancelled or failed
            // status.
            RecordStep(campaignId, role, runs.Get(run.Id), run.Id);
        }
        catch (Exception markEx)
        {
            log.LogError(markEx, "Devredilemeyen kosum {RunId} failed olarak YAZILAMADI; kayit queued kaldi.", run.Id);
        }
    }
}
