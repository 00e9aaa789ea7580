using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Throughput reader. The tok/s sample comes from what the ENGINE reports.
/// The first choice is LM Studio's /api/v0/chat/completions response, which
/// carries stats.tokens_per_second itself. The fallback is the engine's eval
/// log.
///
/// The INSTRUMENTED request is a second one. It follows a throwaway warmup
/// request that uses the exact same prompt:
///  - the first request against a model is dominated by model load, so its
///    generation time is not a throughput measurement;
///  - the engine log offset is taken after the warmup and before the measured
///    request, so only the measured request's lines land inside the window.
/// A model the engine reported nothing for yields no number.
/// </summary>
public static class ThroughputReader
{
    /// <summary>
    /// The fixed prompt, sent with a cap of <see cref="MaxTokens"/> output
    /// tokens. It asks for code only.
    /// </summary>
    public const string Prompt =
        "Bes ayri C# record tipi yaz: Kisi, Adres, Siparis, Urun, Odeme. " +
        "Her birinin uzerine XML doc yorumu ekle ve alanlarini acikla. Sadece kod ver, kod disinda aciklama yazma.";

    public const int MaxTokens = 200;
    public const string Endpoint = "/api/v0/chat/completions";

    /// <summary>Where the number came from.</summary>
    public const string SourceApiStats = "engine:api-stats";
    public const string SourceEvalLog = "engine:eval-log";

    private static readonly Regex EvalLine = new(
        "eval time =\\s*([\\d.]+) ms /\\s*(\\d+) tokens.*?([\\d.]+) tokens per second",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <returns>
    /// The engine's reading together with the identity of the ENGINE that
    /// produced it. The reading is null when neither the response stats nor
    /// the log gave a number. The engine is null when the response did not
    /// name one.
    /// </returns>
    public static async Task<ThroughputMeasurement> MeasureAsync(
        HttpClient lmStudio, string modelKey, string? logPath = null, ThroughputDelays? delays = null, CancellationToken ct = default)
    {
        ThroughputDelays wait = delays ?? ThroughputDelays.Default;

        // 1) Warmup with the IDENTICAL request, so the measured one is
        //    steady-state. Its own result is discarded.
        await AskAsync(lmStudio, modelKey, ct);
        await Task.Delay(wait.WarmupSettle, ct);

        // 2) Offset BEFORE the measured request, so the warmup's lines stay
        //    outside the sample.
        long? offset = EngineLogReader.Offset(logPath);

        // 3) The measured request. The response's `stats` give tok/s with no
        //    log tailing. When those fields are absent, the engine log is used.
        JsonElement? response = await AskAsync(lmStudio, modelKey, ct);

        EngineIdentity? engine = ReadEngine(response);

        ThroughputReading? apiReading = FromApiStats(response);
        if (apiReading is not null) return new ThroughputMeasurement(apiReading, engine);

        // No log to read means no log reading is tried.
        if (logPath is null) return new ThroughputMeasurement(null, engine);

        await Task.Delay(wait.LogFlushGrace, ct);
        return new ThroughputMeasurement(FromEngineLog(logPath, offset), engine);
    }

    /// <summary>
    /// The producing engine, read from the same response body that the
    /// throughput number came from. It needs no second request. LM Studio puts
    /// it under `runtime` as `name` + `version`. A body without it, or a body
    /// that is not an object, answers null.
    /// </summary>
    internal static EngineIdentity? ReadEngine(JsonElement? response)
    {
        if (response is not JsonElement b || b.ValueKind != JsonValueKind.Object) return null;
        if (!b.TryGetProperty("runtime", out JsonElement runtime) || runtime.ValueKind != JsonValueKind.Object) return null;

        string? name = Text(runtime, "name");
        string? version = Text(runtime, "version");
        return name is null && version is null ? null : new EngineIdentity(name, version);
    }

    private static string? Text(JsonElement parent, string name)
        => parent.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// tok/s for the measured request, taken from the response body's
    /// `stats.tokens_per_second`. The token count is `usage.completion_tokens`.
    /// `generation_time` is in seconds; Ms reports it in ms to match the
    /// eval-log shape.
    /// </summary>
    /// <param name="response">The LM Studio response, already parsed.</param>
    /// <returns>A reading with a positive Tps, or null.</returns>
    internal static ThroughputReading? FromApiStats(JsonElement? response)
    {
        if (response is not JsonElement b || b.ValueKind != JsonValueKind.Object) return null;
        if (!b.TryGetProperty("stats", out JsonElement stats) || stats.ValueKind != JsonValueKind.Object) return null;
        if (!TryDouble(stats, "tokens_per_second", out double tps) || tps <= 0) return null;

        int? tokens = b.TryGetProperty("usage", out JsonElement usage) && usage.ValueKind == JsonValueKind.Object
            && usage.TryGetProperty("completion_tokens", out JsonElement ct) && ct.ValueKind == JsonValueKind.Number && ct.TryGetInt32(out int n)
            ? n : null;
        double? ms = TryDouble(stats, "generation_time", out double s) ? Math.Round(s * 1000, 2) : null;

        return new ThroughputReading(tps, tokens, ms, SourceApiStats);
    }

    /// <summary>
    /// The eval reading parsed from the engine's log since the given byte
    /// offset. The offset must be taken before the request fires. Each of these
    /// yields null:
    ///  - no bytes past the offset;
    ///  - an unreadable log;
    ///  - no parseable line.
    /// </summary>
    internal static ThroughputReading? FromEngineLog(string? logPath, long? offset)
    {
        if (logPath is null || offset is null || !File.Exists(logPath)) return null;

        string tail;
        try
        {
            using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            if (offset.Value >= fs.Length) return null;
            fs.Seek(offset.Value, SeekOrigin.Begin);
            using var reader = new StreamReader(fs);
            tail = reader.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return null; }

        return ParseEvalLines(tail);
    }

    /// <summary>
    /// Parse every eval line in a tail and keep the line that reports the
    /// greatest token count.
    /// </summary>
    /// <returns>The reading from that line, or null when nothing is parseable.</returns>
    internal static ThroughputReading? ParseEvalLines(string tail)
    {
        ThroughputReading? best = null;

        foreach (Match m in EvalLine.Matches(tail))
        {
            if (!TryDouble(m.Groups[1].Value, out double ms) ||
                !int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int tokens) ||
                !TryDouble(m.Groups[3].Value, out double tps))
                continue;

            if (best is null || tokens > best.Tokens)
                best = new ThroughputReading(tps, tokens, ms, SourceEvalLog);
        }

        return best;
    }

    /// <summary>
    /// POST the fixed prompt and hand back the parsed body element. Each of
    /// these yields null:
    ///  - a non-success status;
    ///  - an empty body;
    ///  - an unparsable body;
    ///  - a transport failure or timeout.
    /// </summary>
    private static async Task<JsonElement?> AskAsync(HttpClient lmStudio, string modelKey, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await lmStudio.PostAsJsonAsync(
                Endpoint,
                new { model = modelKey, messages = new[] { new { role = "user", content = Prompt } }, max_tokens = MaxTokens, stream = false },
                ct);
            if (!response.IsSuccessStatusCode) return null;
            string body = await response.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(body)) return null;
            return JsonDocument.Parse(body).RootElement.Clone();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return null; }
        catch (Exception e) when (e is HttpRequestException or JsonException)
        { return null; }
    }

    private static bool TryDouble(JsonElement parent, string name, out double value)
    {
        value = 0;
        return parent.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out value);
    }

    private static bool TryDouble(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

/// <summary>
/// The throughput sample and the ENGINE that produced it, as one value.
/// </summary>
public sealed record ThroughputMeasurement(ThroughputReading? Reading, EngineIdentity? Engine);

/// <summary>
/// One throughput sample. It carries tok/s, the token count and the
/// generation time in ms where known, and the source it came from.
/// </summary>
public sealed record ThroughputReading(double Tps, int? Tokens, double? Ms, string Source);

/// <summary>
/// The two waits of a measurement, passed as a parameter.
/// <see cref="WarmupSettle"/> is the pause between the warmup request and the
/// measured one. <see cref="LogFlushGrace"/> is the pause before the engine
/// log is read.
/// </summary>
public sealed record ThroughputDelays(TimeSpan WarmupSettle, TimeSpan LogFlushGrace)
{
    public static ThroughputDelays Default { get; } = new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    public static ThroughputDelays None { get; } = new(TimeSpan.Zero, TimeSpan.Zero);
}
