using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Thinking Effort Probe §7.1-b: a sequential-load screen where every arm of an ordered preset sequence
/// runs against ONE shared context-20480 load. Loads once (context 20480), runs acceptance →
/// questions × repeats × efforts through the Anthropic messages adapter (<c>output_config.effort</c>),
/// classifies arms, and returns a <c>KOSULAMADI</c> outcome when the acceptance gate cannot evaluate.
/// </summary>
/// <param name="lifecycle">Load/poll seam.</param>
/// <param name="gpuHeadroom">GPU headroom reader.</param>
/// <param name="lmStudio">HTTP client for <c>POST /v1/messages</c>.</param>
/// <param name="settleDelays">Post-unload settle timings (tests inject zero delays).</param>
/// <param name="freeMemory">Free-memory reader (tests inject a stub).</param>
public sealed class EffortScreen(
    IModelLifecycle lifecycle,
    GpuHeadroomReader gpuHeadroom,
    HttpClient lmStudio,
    ScreenSettleDelays? settleDelays = null,
    Func<SystemMemoryReading>? freeMemory = null)
{
    /// <summary>The load context (§7.1-b).</summary>
    public const long ProbeContext = 20480;

    /// <summary>Hard output cap per request — a row reaching it is `hit_ceiling` (§6.2, doesn't rank).</summary>
    public const int MaxTokens = 16384;

    /// <summary>The Anthropic messages adapter endpoint probed (§6).</summary>
    public const string Endpoint = "/v1/messages";

    /// <summary>Free physical memory floor below which the run refuses to start (§7.1-a).</summary>
    public const long MinFreeMemoryMib = 4096;

    /// <summary>Default repeats per cell (§7.1-b).</summary>
    public const int DefaultRepeats = 5;

    /// <summary>CLI override floor/ceiling — a degenerate single repeat carries no skipping signal.</summary>
    public const int MinRepeats = 2;

    public const int MaxRepeats = 20;

    /// <summary>The acceptance request's output cap (§9.2 point 6 — a tiny arithmetic question).</summary>
    public const int AcceptanceMaxTokens = 256;

    /// <summary>Requests issued per acceptance arm (§9.2 point 6).</summary>
    public const int AcceptanceRequestsPerArm = 2;

    /// <summary>
    /// Default per-request wall-clock ceiling — a 16384-token reasoning answer can run many minutes on slow
    /// hardware on its own. The CLI may raise or lower it within [<see cref="MinRequestTimeout"/>,
    /// <see cref="MaxRequestTimeout"/>].
    /// </summary>
    public static TimeSpan DefaultRequestTimeout { get; } = TimeSpan.FromMinutes(15);

    public static TimeSpan MinRequestTimeout { get; } = TimeSpan.FromSeconds(30);

    public static TimeSpan MaxRequestTimeout { get; } = TimeSpan.FromMinutes(25);

    /// <summary>The screen's fixed question set (§7.1-b) — two counting questions.</summary>
    public static IReadOnlyList<EffortQuestion> Questions { get; } =
    [
        new(
            "ikili-dizi",
            "14 uzunlugundaki ikili dizilerden (yalniz 0 ve 1) kac tanesi ne ardisik iki 1 ne de " +
            "ardisik uc 0 icerir? Sonucu adim adim hesapla, en sonda yalniz sayiyi yaz."),
        new(
            "rakam-toplami",
            "1 ile 2000 arasindaki (ikisi de dahil) tam sayilardan kac tanesinin rakamlari toplami " +
            "tam olarak 13'tur? Sonucu adim adim hesapla, en sonda yalniz sayiyi yaz."),
    ];

    /// <summary>The adapter acceptance question (§9.2 point 6) — arithmetic a correct answer is known of.</summary>
    public static EffortQuestion AcceptanceQuestion { get; } =
        new("kabul", "2 ile 3'un toplami kac? Yalniz sayiyi yaz.");

    private readonly ScreenSettleDelays settle = settleDelays ?? ScreenSettleDelays.Default;
    private readonly Func<SystemMemoryReading> readFree = freeMemory ?? SystemMemoryReader.ReadFree;

    private static readonly JsonSerializerOptions DetailJsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<ScreenRunOutcome> RunAsync(
        EffortScreenOptions options,
        IProgress<ProbeStepEvent>? progress = null,
        CancellationToken ct = default)
    {
        var evidenceDir = Path.Combine(options.OutDir, options.RunId);
        Directory.CreateDirectory(evidenceDir);

        var free = readFree();
        if (!free.Observed)
            return Blocked(options, evidenceDir, free.BlockNote ?? ProbeBlockNotes.MemoryUnread("bilinmiyor"));
        if (free.TotalMib is < MinFreeMemoryMib)
            return Blocked(options, evidenceDir, ProbeBlockNotes.EffortMemoryLow(free.TotalMib.Value, MinFreeMemoryMib));

        var config = ScreenConfigResolver.Resolve(options.ModelKey, options.ConfigPins, options.ConfigRoot);
        var hardware = await HardwareSignature.CaptureAsync(gpuHeadroom, ct);

        var settleBlock = await ScreenGpuSettler.SettleAsync(lifecycle, settle, 20, ct);
        if (settleBlock is not null)
            return Blocked(options, evidenceDir, settleBlock);

        progress?.Report(ProbeStepEvent.Coded("load", ProbeStepNotes.EffortLoad(options.ModelKey, ProbeContext)));
        LmStudioLoadResult load;
        try
        {
            load = await lifecycle.LoadAsync(options.ModelKey, ProbeContext, ct: ct);
            if (!load.Loaded)
                return Blocked(options, evidenceDir, ProbeBlockNotes.EffortLoadStatus(ProbeContext, load.Status ?? ""));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            return Blocked(options, evidenceDir, ProbeBlockNotes.EffortLoadFailed(ProbeContext, Clip(e.Message)));
        }

        var runtimeProps = await RuntimeIdentityReader.ReadAsync(lmStudio, options.ModelKey, null, ct);
        var engine = runtimeProps is null
            ? null
            : new EngineIdentity(runtimeProps.GetValueOrDefault("name"), runtimeProps.GetValueOrDefault("version"));
        if (engine is { Name: null, Version: null }) engine = null;

        var repeats = options.Repeats;
        var timeout = options.RequestTimeout;
        var panelDefault = EffortAcceptanceRule.PanelDefault(config.Snapshot.Prediction);

        // The panel default is appended to the gate's sequence when the presets lack it, so the gate never
        // judges a value it did not exercise. The trail keeps options.Efforts.
        var gateEfforts = panelDefault is not null && !options.Efforts.Contains(panelDefault)
            ? [.. options.Efforts, panelDefault]
            : options.Efforts;

        // ACCEPTANCE first: one question × AcceptanceRequestsPerArm over the gate's efforts — AFTER
        // load + GPU headroom + runtime identity (§9.2 point 6/9), BEFORE any counted work.
        var gate = new List<EffortSample>();
        for (var repeat = 1; repeat <= AcceptanceRequestsPerArm; repeat++)
        {
            foreach (var effort in gateEfforts)
            {
                var sample = await AskAsync(options, AcceptanceQuestion, effort, repeat, timeout,
                    AcceptanceMaxTokens, ct);
                gate.Add(sample);
                progress?.Report(ProbeStepEvent.Coded("request", ProbeStepNotes.EffortRequest(
                    effort, AcceptanceQuestion.Id, repeat, sample.OutputTokens, sample.Reaction)));
            }
        }

        // The catalog's declaration of the loaded model, read AFTER the acceptance requests (a read
        // failure is named in the judgment's reason).
        var declaration = await ReadCatalogAsync(options.ModelKey, ct);
        var acceptance = new EffortAcceptance(AcceptanceQuestion.Id, AcceptanceMaxTokens,
            AcceptanceRequestsPerArm, gate.Count, Math.Round(gate.Sum(s => s.Seconds), 1),
            EffortAcceptanceRule.Judge(options.Efforts, gate, panelDefault, declaration));

        // Questions × repeats × efforts (per-effort interleaved) → settle (§9.5).
        var samples = new List<EffortSample>();
        foreach (var question in Questions)
        for (var repeat = 1; repeat <= repeats; repeat++)
        foreach (var effort in options.Efforts)
        {
            var sample = await AskAsync(options, question, effort, repeat, timeout, MaxTokens, ct);
            samples.Add(sample);
            progress?.Report(ProbeStepEvent.Coded("request",
                ProbeStepNotes.EffortRequest(effort, question.Id, repeat, sample.OutputTokens, sample.Reaction)));
        }

        await ScreenGpuSettler.SettleAsync(lifecycle, settle, 20, ct);

        var arms = Aggregate(options.Efforts, samples);
        var judgment = EffortSeparation.Judge(arms);

        var detail = new EffortDetail(
            new EffortSetup(ProbeContext, MaxTokens, Endpoint, repeats, (int)timeout.TotalSeconds,
                MinFreeMemoryMib, [.. Questions.Select(q => q.Id)], options.Efforts),
            DiskConfigView.From(config),
            engine is null ? hardware : hardware.WithEngine([engine]),
            free.TotalMib,
            arms,
            judgment)
        {
            EngineDeclaration = EffortEngineDeclaration.From(samples, arms),
            Acceptance = acceptance,
        };
        WriteTrail(evidenceDir, detail, gate, samples);

        var body = JsonSerializer.Serialize(detail, DetailJsonOptions);
        var verdict = acceptance.Judgment.Verdict;
        if (verdict == "OLCULEMEDI")
        {
            // The acceptance gate could not evaluate: the screen cannot say the engine does not support
            // the effort, so the run is reported as not run (§9.2 point 6).
            var block = ProbeBlockNotes.EffortCensored(acceptance.Judgment.Censored);
            return new ScreenRunOutcome(options.ModelKey, "effort", "KOSULAMADI", block.Text,
                null, body, [], evidenceDir) { SetupBlockNote = block };
        }

        return new ScreenRunOutcome(options.ModelKey, "effort", verdict, null, null, body, [], evidenceDir);
    }

    private async Task<EffortSample> AskAsync(
        EffortScreenOptions options,
        EffortQuestion question,
        string effort,
        int repeat,
        TimeSpan timeout,
        int maxTokens,
        CancellationToken ct)
    {
        var mark = EngineLogReader.Mark(options.EngineLogRoot);
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        var sw = Stopwatch.StartNew();
        int? outputTokens = null;
        int? inputTokens = null;
        string? stopReason = null;
        string? failure = null;
        try
        {
            var body = new
            {
                model = options.ModelKey,
                max_tokens = maxTokens,
                messages = new[] { new { role = "user", content = question.Prompt } },
                output_config = new { effort },
            };
            using var response = await lmStudio.PostAsJsonAsync(Endpoint, body, timeoutCts.Token);
            var content = await response.Content.ReadAsStringAsync(timeoutCts.Token);
            if (!response.IsSuccessStatusCode)
                failure = HttpFailure((int)response.StatusCode, content);
            else
            {
                (outputTokens, stopReason, inputTokens) = ReadUsage(content);
                if (outputTokens is null) failure = "usage.output_tokens yok";
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            failure = $"zaman asimi ({timeout.TotalSeconds:0} sn)";
        }
        catch (Exception e) when (e is HttpRequestException or JsonException)
        {
            failure = Clip(e.InnerException is { } inner ? $"{e.Message} ({inner.Message})" : e.Message);
        }

        sw.Stop();
        // Classification reads THIS request's own gap only — no session tail (§9.1).
        var read = EngineLogReader.ReadSince(mark, l => l.Contains("Reasoning setting '", StringComparison.Ordinal));
        var (reaction, fallbackTo) = EffortReactions.Classify(read.Observed, read.Lines, effort);
        return new EffortSample(effort, question.Id, repeat, outputTokens, stopReason,
            stopReason == "max_tokens" || outputTokens >= maxTokens, reaction, fallbackTo, failure,
            Math.Round(sw.Elapsed.TotalSeconds, 1))
        {
            InputTokens = inputTokens,
            LogGap = read.Gap,
            EngineSupported = EffortReactions.SupportedSettings(read.Lines),
        };
    }

    /// <summary>
    /// The model's own catalog declaration — its own failure is named, never written as "none declared"
    /// (§9.2 point 6).
    /// </summary>
    private async Task<EffortCatalogDeclaration> ReadCatalogAsync(string modelKey, CancellationToken ct)
    {
        try
        {
            var entry = await new LmStudioModelCatalog(lmStudio).GetAsync(modelKey, ct);
            return EffortCatalogDeclaration.Of(entry);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { return EffortCatalogDeclaration.Unread(Clip(e.Message)); }
    }

    /// <summary>The non-2xx reason, naming the status (§9.1).</summary>
    internal static string HttpFailure(int status, string body) =>
        $"HTTP {status}: {Clip(ErrorMessage(body) ?? body)}";

    /// <summary>The first <c>error.message</c>/<c>message</c> text a non-2xx body names (§9.1).</summary>
    private static string? ErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            if (root.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.String)
                    return err.GetString();
                if (err.ValueKind == JsonValueKind.Object
                    && err.TryGetProperty("message", out var em) && em.ValueKind == JsonValueKind.String)
                    return em.GetString();
            }
            return root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Object-valued <c>usage.*_tokens</c> and <c>stop_reason</c> (§9.2 points 9/12).</summary>
    internal static (int? OutputTokens, string? StopReason, int? InputTokens) ReadUsage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return (null, null, null);
        JsonElement root;
        try
        {
            root = JsonDocument.Parse(body).RootElement;
        }
        catch (JsonException)
        {
            return (null, null, null);
        }
        if (root.ValueKind != JsonValueKind.Object)
            return (null, null, null);
        var usage = root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object ? u : (JsonElement?)null;
        var stop = root.TryGetProperty("stop_reason", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        return (Count(usage, "output_tokens"), stop, Count(usage, "input_tokens"));
    }

    private static int? Count(JsonElement? usage, string name) =>
        usage is { } u && u.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
            ? i
            : null;

    internal static IReadOnlyList<EffortArm> Aggregate(
        IReadOnlyList<string> efforts,
        IReadOnlyList<EffortSample> samples) =>
        [
            .. efforts.Select(effort =>
            {
                var arm = samples.Where(s => s.Effort == effort).ToList();
                var acceptance = arm.Count(s => s.Reaction == "kabul");
                var falling = arm.Count(s => s.Reaction == "falling-back");
                var skipping = arm.Count(s => s.Reaction == "skipping");
                var unobserved = arm.Count(s => s.Reaction == "gozlenmedi");
                var questions = arm.GroupBy(s => s.Question).Select(g =>
                {
                    int[] tokens = [.. g.Where(s => s.OutputTokens is not null && !s.HitCeiling).Select(s => s.OutputTokens!.Value)];
                    return new EffortQuestionResult(
                        g.Key, g.Count(), EffortVolume.Of(tokens), g.Count(s => s.HitCeiling),
                        g.Count(s => s.Failure is not null))
                    {
                        FailureReasons = EffortReasonCount.Of(g.Select(s => s.Failure)),
                    };
                }).ToList();
                var reactions = new EffortReactionCounts(acceptance, falling, skipping, unobserved,
                    arm.Select(s => s.FallbackTo).FirstOrDefault(t => t is not null))
                {
                    UnobservedReasons = EffortReasonCount.Of(
                        arm.Where(s => s.Reaction == "gozlenmedi").Select(s => s.LogGap)),
                };
                // Skipping/falling-back are negative evidence — never a prefix of kabul (the §6.4 trap).
                var dominant = skipping > 0 ? "skipping"
                    : falling > 0 ? "falling-back"
                    : unobserved > 0 ? "gozlenmedi"
                    : "kabul";
                return new EffortArm(effort, dominant, reactions, questions, EffortArmStatus.Of(reactions, questions));
            })
        ];

    private static string Clip(string value) => value.Length > 160 ? value[..160] : value;

    private static ScreenRunOutcome Blocked(EffortScreenOptions options, string evidenceDir, CodedNote reason) =>
        ScreenRunOutcome.Blocked(options.ModelKey, "effort", reason, evidenceDir);

    private static void WriteTrail(
        string evidenceDir,
        EffortDetail detail,
        IReadOnlyList<EffortSample> acceptanceSamples,
        IReadOnlyList<EffortSample> samples)
    {
        try
        {
            File.WriteAllText(
                Path.Combine(evidenceDir, "effort-trail.json"),
                JsonSerializer.Serialize(
                    new { detail, acceptanceSamples, samples },
                    new JsonSerializerOptions(DetailJsonOptions) { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Evidence loss ≠ a lost run verdict.
        }
    }
}
