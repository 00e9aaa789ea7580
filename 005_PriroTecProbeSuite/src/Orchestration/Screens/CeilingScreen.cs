using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Review;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// C-1 KAPASITE/TAVAN: finds the largest context window the model loads and runs at the gates.
/// The gates are no allocation failure in the engine log, at least 1536 MiB GPU headroom and at
/// least 20 t/s. The 65536 baseline is probed first, then the search top, then a bisection in
/// 8192 steps. The best window is confirmed by a repeat run, and every attempt lands in the
/// detail's evidence trail (ceilingTrail).
/// </summary>
public sealed class CeilingScreen
{
    private static readonly System.Text.Json.JsonSerializerOptions DetailJsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private IModelLifecycle lifecycle;
    private GpuHeadroomReader gpuHeadroom;
    private HttpClient lmStudio;
    private readonly ScreenSettleDelays settle;
    private readonly ThroughputDelays throughput;

    /// <summary>
    /// The lifecycle drives the window loads: every attempt loads the model at its own window.
    /// </summary>
    public CeilingScreen(IModelLifecycle lifecycle, GpuHeadroomReader gpuHeadroom, HttpClient lmStudio, ScreenSettleDelays? settleDelays = null, ThroughputDelays? throughputDelays = null)
    {
        this.lifecycle = lifecycle;
        this.gpuHeadroom = gpuHeadroom;
        this.lmStudio = lmStudio;
        settle = settleDelays ?? ScreenSettleDelays.Default;
        throughput = throughputDelays ?? ThroughputDelays.Default;
    }

    /// <summary>
    /// The whole run: disk-config from the registry, the hardware signature, the gated baseline
    /// window, the search top, then a bisection between the last PASS and the first failure.
    /// The best window is confirmed by a repeat run; when no window could be re-confirmed the
    /// verdict is TAVAN_YOK.
    /// </summary>
    public async Task<ScreenRunOutcome> RunAsync(CeilingScreenOptions options, IProgress<ProbeStepEvent>? progress = null, CancellationToken ct = default)
    {
        var evidenceDir = Path.Combine(options.OutDir, options.RunId);
        Directory.CreateDirectory(evidenceDir);
        long searchTop = options.SearchTop ?? 131072;
        var gates = CeilingGates.SnapshotWith(searchTop);
        var config = ScreenConfigResolver.Resolve(options.ModelKey, options.ConfigPins);
        progress?.Report(ProbeStepEvent.Coded("disk-config", ProbeStepNotes.CeilingDiskConfig(config)));
        var hardware = await HardwareSignature.CaptureAsync(gpuHeadroom, ct);
        progress?.Report(ProbeStepEvent.Coded("hardware", ProbeStepNotes.CeilingHardware(hardware)));
        // The ceilingTrail is the EVIDENCE of every attempt, including the confirmation runs --
        // detail.result surfaces only the judgment.
        var trail = new List<CeilingWindowProbe>();

        // --- Taban pencere baseline: 65536, GATED ---
        progress?.Report(ProbeStepEvent.Coded("baseline", ProbeStepNotes.CeilingBaseline(65536)));
        var baseline = await GatedProbeAsync(options.ModelKey, 65536, null, options.EngineLogRoot, progress, ct);
        trail.Add(baseline);
        if (baseline.Verdict == "OLCULEMEDI")
        {
            return Blocked(options, evidenceDir, trail, config, hardware, gates, ProbeBlockNotes.CeilingBaselineCensored(baseline.Why));
        }
        if (baseline.Verdict != "PASS")
        {
            return Judgment(options, evidenceDir, "TAVAN_YOK", trail, config, hardware, gates, baseline.AllocCheck,
                new CeilingResult(null, null, baseline.Tps, null, false, false, false, baseline.HeadroomMib, null, 0,
                    "taban pencerede kapi gecilmedi (" + baseline.Verdict + ")"));
        }
        double? referenceTps = baseline.Tps;
        long lo = 65536, hi = searchTop;
        var best = baseline;

        // --- The search top is probed first ---
        progress?.Report(ProbeStepEvent.Coded("search-top", ProbeStepNotes.CeilingSearchTop(searchTop)));
        var topProbe = await GatedProbeAsync(options.ModelKey, searchTop, null, options.EngineLogRoot, progress, ct);
        trail.Add(topProbe);
        if (topProbe.Verdict == "OLCULEMEDI")
        {
            return Blocked(options, evidenceDir, trail, config, hardware, gates, ProbeBlockNotes.CeilingTopCensored(topProbe.Why));
        }
        if (topProbe.Verdict == "PASS")
        {
            // The top window PASSed: confirm it (like any fit) -> TAVAN_VAR, capped at searchTop,
            // unless no window could be re-confirmed.
            progress?.Report(ProbeStepEvent.Coded("verify", ProbeStepNotes.CeilingVerify()));
            var (confirmed, verification, stepped) = await ConfirmAsync(options.ModelKey, topProbe, trail, options.EngineLogRoot, progress, ct);
            if (confirmed is null)
            {
                return Judgment(options, evidenceDir, "TAVAN_YOK", trail, config, hardware, gates, topProbe.AllocCheck,
                    new CeilingResult(null, null, referenceTps, null, false, false, false, topProbe.HeadroomMib, verification, stepped,
                        "arama ustu adayi dogrulamada TEKRARLANMADI -- tek-olcumluk sayi YAZILMAZ"));
            }
            return Confirmed(options, evidenceDir, trail, config, hardware, gates, confirmed, referenceTps, verification, stepped,
                capped: confirmed.Ctx >= searchTop, partial: false);
        }

        // --- Bisection between the last PASS and the first failure, in 8192 steps ---
        while (hi - lo > 8192)
        {
            var mid = (lo + hi) / 2 / 8192 * 8192;
            if (mid <= lo || mid >= hi)
            {
                break;
            }
            progress?.Report(ProbeStepEvent.Coded("search", ProbeStepNotes.CeilingSearch(mid)));
            var probe = await GatedProbeAsync(options.ModelKey, mid, null, options.EngineLogRoot, progress, ct);
            trail.Add(probe);
            if (probe.Verdict == "OLCULEMEDI")
            {
                return Confirmed(options, evidenceDir, trail, config, hardware, gates, best, referenceTps, null, 0, false,
                    partial: true, note: "arama yarida kesildi (" + probe.Why + ") -- tavan EN AZ bu deger");
            }
            if (probe.Verdict == "PASS")
            {
                lo = mid;
                best = probe;
            }
            else
            {
                hi = mid;
            }
        }
        var (confirmedBest, verificationBest, steppedBest) = await ConfirmAsync(options.ModelKey, best, trail, options.EngineLogRoot, progress, ct);
        if (confirmedBest is null)
        {
            return Judgment(options, evidenceDir, "TAVAN_YOK", trail, config, hardware, gates, best.AllocCheck,
                new CeilingResult(null, null, referenceTps, null, false, false, false, best.HeadroomMib, verificationBest, steppedBest,
                    "tavan adayi dogrulamada TEKRARLANMADI -- tek-olcumluk sayi YAZILMAZ"));
        }
        return Confirmed(options, evidenceDir, trail, config, hardware, gates, confirmedBest, referenceTps, verificationBest, steppedBest, false, false);
    }

    /// <summary>
    /// Confirms the candidate window with a repeat run: a PASS whose speed is within 35% of the
    /// candidate's -> DOGRULANDI; otherwise step DOWN one granule (8192) and confirm there.
    /// Returns a null candidate when nothing could be re-confirmed above the baseline window.
    /// </summary>
    private async Task<(CeilingWindowProbe? confirmed, CeilingVerification verification, int steppedDown)> ConfirmAsync(string modelKey, CeilingWindowProbe best, List<CeilingWindowProbe> trail, string? engineLogRoot, IProgress<ProbeStepEvent>? progress, CancellationToken ct)
    {
        int stepped = 0;
        double? fell = null;
        while (best is not null && best.Ctx > 65536)
        {
            var fit = await GatedProbeAsync(modelKey, best.Ctx, "dogrulama", engineLogRoot, progress, ct);
            trail.Add(fit);
            fell = best.Tps;
            if (fit.Verdict == "OLCULEMEDI")
            {
                // A censored verification keeps the candidate printed, with its censored
                // verification beside it.
                return (best, new CeilingVerification("GOZLENMEDI", fit.Why, fell, null, null, false), stepped);
            }
            // A candidate is CONFIRMED when the verification run also passed and its speed is
            // within 35% of the candidate's.
            if (fit.Verdict == "PASS"
                && fell is { } has
                && has > 0
                && fit.Tps is { } dogrulamaTps
                && Math.Abs(dogrulamaTps - has) / Math.Max(dogrulamaTps, has) <= 0.35)
            {
                return (best, new CeilingVerification("DOGRULANDI", null, has, fit.Tps,
                    Math.Round(Math.Abs(dogrulamaTps - has) / Math.Max(dogrulamaTps, has), 3), false), stepped);
            }
            // Not confirmed: step DOWN one granule and re-verify.
            stepped++;
            long next = best.Ctx - 8192;
            if (next <= 65536)
            {
                return (null, new CeilingVerification("TEKRARLANMADI", "taban penceresine kadar inildi", fell, fit.Tps, null, true), stepped);
            }
            var lower = await GatedProbeAsync(modelKey, next, null, engineLogRoot, progress, ct);
            trail.Add(lower);
            if (lower.Verdict == "OLCULEMEDI")
            {
                return (null, new CeilingVerification("GOZLENMEDI", lower.Why, fell, null, null, false), stepped);
            }
            if (lower.Verdict != "PASS")
            {
                // The next granule did NOT pass either: nothing left to confirm.
                return (null, new CeilingVerification("TEKRARLANMADI", "arama GECER demisti, dogrulamada gecmedi -- ortam kaydi", fell, lower.Tps, null, false, lower.Verdict), stepped);
            }
            best = lower;
        }
        return (null, new CeilingVerification("DOGRULANMADI", "taban penceresine inildi", null, null, null, true), stepped);
    }

    /// <summary>
    /// One attempt row: verdict in the text, window/t s/headroom/verdict in the detail for
    /// grouping.
    /// </summary>
    private async Task<CeilingWindowProbe> GatedProbeAsync(string modelKey, long ctx, string? role, string? engineLogRoot, IProgress<ProbeStepEvent>? progress, CancellationToken ct)
    {
        var attempt = await MeasureWindowAsync(modelKey, ctx, role, engineLogRoot, ct);
        progress?.Report(ProbeStepEvent.Coded("window", ProbeStepNotes.CeilingWindow(attempt.Ctx, attempt.Verdict, attempt.Tps, attempt.HeadroomMib),
            new ProbeStepDetail(Window: attempt.Ctx, TokensPerSecond: attempt.Tps, HeadroomMib: attempt.HeadroomMib, WindowVerdict: attempt.Verdict)));
        return attempt;
    }

    /// <summary>
    /// One window attempt: settle the card -> mark the engine log -> load at the window -> read
    /// the allocation failures logged since the mark -> GPU headroom -> throughput -> settle.
    /// Verdicts, in gate order: TASTI when the engine log reports an allocation failure,
    /// OLCULEMEDI when the headroom could not be read, PAY_YOK below 1536 MiB, OLCULEMEDI when
    /// no throughput could be read, YAVAS below 20 t/s, PASS otherwise.
    /// </summary>
    private async Task<CeilingWindowProbe> MeasureWindowAsync(string modelKey, long ctx, string? role, string? engineLogRoot, CancellationToken ct)
    {
        // Start from an idle card (a previous window's counter must not pose as pressure on this one).
        if (await ScreenGpuSettler.SettleAsync(lifecycle, settle, attempts: 20, ct) is { } settleNote)
        {
            return CeilingWindowProbe.Unmeasured(ctx, settleNote.Text, role, "GOZLENMEDI");
        }

        var logPath = EngineLogReader.NewestLog(engineLogRoot);
        var auditOpen = EngineLogReader.IsAllocChannelOpen(logPath);
        string? allocWhy = auditOpen ? "acik" : "GOZLENMEDI";
        var mark = EngineLogReader.Mark(engineLogRoot);
        LmStudioLoadResult load;
        try
        {
            load = await lifecycle.LoadAsync(modelKey, contextLength: ctx, ct: ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return CeilingWindowProbe.Unmeasured(ctx, LoadBlockReason(ex), role, allocWhy);
        }
        if (!load.Loaded)
        {
            return CeilingWindowProbe.NotLoaded(ctx, "status != loaded: " + load.Status, allocWhy, role);
        }

        // Allocation failures the engine log recorded since the mark.
        IReadOnlyList<string> allocLines = Array.Empty<string>();
        if (auditOpen)
        {
            var span = EngineLogReader.ReadAllocFailures(mark);
            if (span.Observed)
            {
                allocLines = span.Lines;
            }
            else
            {
                allocWhy = "GOZLENMEDI";
            }
        }

        // VRAM headroom at the answer, and the verdict REQUEST's speed -- SEPARATE measurements.
        var headroom = await gpuHeadroom.ReadAsync(ct);
        ThroughputMeasurement measurement;
        try
        {
            measurement = await ThroughputReader.MeasureAsync(lmStudio, modelKey, logPath, throughput, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            await ScreenGpuSettler.SettleAsync(lifecycle, settle, attempts: 20, ct);
            return CeilingWindowProbe.Unmeasured(ctx, "istek dustu: " + Clip(ex.Message), role, allocWhy);
        }

        // Settle BEFORE the next window load, whatever the verdict.
        await ScreenGpuSettler.SettleAsync(lifecycle, settle, attempts: 20, ct);

        // The effective config is validated against the requested window.
        var tokens = measurement.Reading;
        var deviations = new List<string>();
        var contextDeviation = EffectiveConfigValidation.ContextLengthDeviation(load.EffectiveConfig, ctx);
        if (contextDeviation is not null)
        {
            deviations.Add(contextDeviation);
        }
        var parallelDeviation = EffectiveConfigValidation.ParallelDeviation(load.EffectiveConfig);
        if (parallelDeviation is not null)
        {
            deviations.Add(parallelDeviation);
        }
        var candidate = new CeilingWindowProbe(ctx, "PASS", null, tokens?.Tps, tokens?.Tokens, tokens?.Ms, tokens?.Source,
            headroom.MinFreeMib, allocWhy, allocLines, load.EffectiveConfig, headroom.Summary, role)
        {
            SetupDeviations = deviations,
            // The engine identity of THIS window's verdict request -- every measured
            // attempt row in the trail carries its own.
            Engine = measurement.Engine,
        };
        if (allocLines.Count > 0)
        {
            return candidate with { Verdict = "TASTI", Why = allocLines[0] };
        }
        if (!headroom.Observed)
        {
            return candidate with { Verdict = "OLCULEMEDI", Why = headroom.Block! };
        }
        if (headroom.MinFreeMib < 1536)
        {
            return candidate with { Verdict = "PAY_YOK", Why = $"pay {headroom.MinFreeMib} MiB < 1536 MiB" };
        }
        if (tokens is null)
        {
            return candidate with { Verdict = "OLCULEMEDI", Why = "verim sayaci hicbir yuzeyden okunamadi" };
        }
        return candidate with { Verdict = tokens.Tps >= 20 ? "PASS" : "YAVAS", Why = tokens.Tps >= 20 ? null : $"{tokens.Tps:0.00} t/s < taban 20.0 t/s" };
    }

    /// <summary>
    /// The TAVAN_VAR judgment: the confirmed window with its speed ratio against the baseline
    /// window; a ratio below 0.5 is flagged as deviating.
    /// </summary>
    private ScreenRunOutcome Confirmed(CeilingScreenOptions options, string evidenceDir, List<CeilingWindowProbe> trail, ScreenConfigResolution config, HardwareSignature hardware, CeilingGateSnapshot gates, CeilingWindowProbe best, double? referenceTps, CeilingVerification? verification, int steppedDown, bool capped, bool partial, string? note = null)
    {
        double? ratio = null;
        if (referenceTps is > 0 && best.Tps is { } fitTps)
        {
            ratio = Math.Round(fitTps / referenceTps.Value, 3);
        }
        bool deviates = ratio is { } r && r < 0.5;
        return Judgment(options, evidenceDir, "TAVAN_VAR", trail, config, hardware, gates, best.AllocCheck,
            new CeilingResult(best.Ctx, best.Tps, referenceTps, ratio, deviates, capped, partial,
                best.HeadroomMib, verification, steppedDown, note));
    }

    private static ScreenRunOutcome Judgment(
        CeilingScreenOptions options, string evidenceDir, string verdict, List<CeilingWindowProbe> trail,
        ScreenConfigResolution config, HardwareSignature hardware, CeilingGateSnapshot gates,
        string? allocCheck, CeilingResult result)
    {
        var detail = new CeilingDetail(gates, DiskConfigView.From(config), result, trail,
            hardware.WithEngine(trail.Select(p => p.Engine)));
        WriteTrail(evidenceDir, detail);
        return new ScreenRunOutcome(
            ModelKey: options.ModelKey,
            Kind: "ceiling",
            Verdict: verdict,
            SetupBlock: null,
            AllocObservation: allocCheck,
            DetailJson: System.Text.Json.JsonSerializer.Serialize(detail, DetailJsonOptions),
            Warnings: Array.Empty<string>(),
            EvidencePath: evidenceDir);
    }

    private static ScreenRunOutcome Blocked(CeilingScreenOptions options, string evidenceDir, List<CeilingWindowProbe> trail, ScreenConfigResolution config, HardwareSignature hardware, CeilingGateSnapshot gates, CodedNote reason)
    {
        WriteTrail(evidenceDir, new CeilingDetail(gates, DiskConfigView.From(config),
            new CeilingResult(null, null, null, null, false, false, false, null, null, 0, reason.Text), trail,
            hardware.WithEngine(trail.Select(p => p.Engine))));
        return ScreenRunOutcome.Blocked(options.ModelKey, "ceiling", reason, evidenceDir);
    }

    private static string LoadBlockReason(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound } => "model LM Studio'da BULUNAMADI (404): " + Clip(ex.Message),
        _ => "yukleme cagrisi cevapsiz dustu (kapasite hakkinda bilgi TASIMAZ): " + Clip(ex.Message),
    };

    /// <summary>
    /// ceiling-trail.json is the EVIDENCE of every measured attempt; an IO refusal must not fail
    /// the run after a full search, so the best-effort write is guarded.
    /// </summary>
    private static void WriteTrail(string evidenceDir, CeilingDetail detail)
    {
        try
        {
            File.WriteAllText(Path.Combine(evidenceDir, "ceiling-trail.json"),
                System.Text.Json.JsonSerializer.Serialize(detail, new System.Text.Json.JsonSerializerOptions(DetailJsonOptions) { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string Clip(string value) => value.Length > 160 ? value[..160] : value;
}

/// <summary>
/// The screen's whole detail: the gates, the disk config, the tavan judgment in `result`,
/// the ceilingTrail with every measured attempt, and the hardware signature.
/// </summary>
public sealed record CeilingDetail(
    [property: JsonPropertyOrder(0)] CeilingGateSnapshot? Gates,
    [property: JsonPropertyOrder(1)] DiskConfigView? DiskConfig,
    [property: JsonPropertyOrder(2)] CeilingResult Result,
    [property: JsonPropertyOrder(3)] IReadOnlyList<CeilingWindowProbe> CeilingTrail,
    [property: JsonPropertyOrder(4)] HardwareSignature? Hardware = null);

/// <summary>
/// The tavan judgment: the ceiling window and its speed, the baseline reference speed, the
/// speed ratio, the search flags, the headroom, the verification and the step-downs.
/// </summary>
public sealed record CeilingResult(
    [property: JsonPropertyOrder(0)] long? CeilingCtx,
    [property: JsonPropertyOrder(1)] double? CeilingTps,
    [property: JsonPropertyOrder(2)] double? ReferenceTps,
    [property: JsonPropertyOrder(3)] double? SpeedRatio,
    [property: JsonPropertyOrder(4)] bool SpeedRatioDeviates,
    [property: JsonPropertyOrder(5)] bool SearchCapped,
    [property: JsonPropertyOrder(6)] bool Partial,
    [property: JsonPropertyOrder(7)] int? HeadroomMib = null,
    [property: JsonPropertyOrder(8)] CeilingVerification? Verification = null,
    [property: JsonPropertyOrder(9)] int SteppedDown = 0,
    [property: JsonPropertyOrder(10)] string? Note = null);

/// <summary>
/// The verification: DOGRULANDI when the repeat run passed within 35% of the candidate's speed;
/// TEKRARLANMADI when stepping down did not repeat a pass; DOGRULANMADI when the search reached
/// the baseline window; GOZLENMEDI when an instrument was censored.
/// </summary>
public sealed record CeilingVerification(
    [property: JsonPropertyOrder(0)] string Verdict,
    [property: JsonPropertyOrder(1)] string? Why,
    [property: JsonPropertyOrder(2)] double? FitTps,
    [property: JsonPropertyOrder(3)] double? VerificationTps,
    [property: JsonPropertyOrder(4)] double? SpeedVsReferencePct,
    [property: JsonPropertyOrder(5)] bool? SteppedDownSteps = null,
    [property: JsonPropertyOrder(6)] string? VerifyError = null);
