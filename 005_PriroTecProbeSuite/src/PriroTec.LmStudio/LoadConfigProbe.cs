/*
 * Finds the single per-model config file under a root by matching the key's last path segment and
 * optional '@' suffix against relative file paths, then parses its load and operation field lists
 * into a snapshot. Locate reports None, Ambiguous or Unreadable states instead of throwing, and
 * Parse hashes the raw text first so even an unparseable file keeps its hash. Values may be plain
 * or wrapped as checked/value objects, which Value unwraps for Num and Text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriroTec.LmStudio;

/// <summary>
/// LM Studio'nun model basi config dosyasini bulur ve okur:
/// <c>~/.lmstudio/.internal/user-concrete-model-default-config/&lt;yayinci&gt;/&lt;model&gt;...json</c>,
/// <c>{"load":{"fields":[{key,value}]},"operation":{"fields":[...]}}</c>. Deger ya duz ya <c>{checked,value}</c>.
/// </summary>
public static class LoadConfigProbe
{
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio", ".internal", "user-concrete-model-default-config");

    /// <summary>
    /// Anahtarin son parcasini (ve varsa @quant'ini) yolunda tasiyan config dosyasi. modelsRoot verilirse
    /// yalniz modeli o dizinde hala duran dosyalar sayilir (yetim config elenir).
    /// </summary>
    public static LoadConfigSnapshot Locate(string modelKey, string? root = null, string? modelsRoot = null)
    {
        var dir = root ?? DefaultRoot;
        if (!Directory.Exists(dir)) return LoadConfigSnapshot.Unresolved(LoadConfigState.None, dir) with
            { Summary = "disk config yok -- LM Studio varsayilanlari" };
        // Lower-cased before splitting, so matching ignores case: "Org/Model-7B@Q4_K_M" gives the
        // name "model-7b" and the suffix "q4_k_m".
        var parts = modelKey.ToLowerInvariant().Split('@');
        var name = parts[0].Split('/')[^1];
        // Candidates are matched on their path relative to the root with .json cut off, by
        // substring, so one name can match several files; with modelsRoot set, that relative path
        // must also exist as a file under it. Ordinal sorting keeps the ambiguity listing stable.
        var matches = Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories)
            .Select(f => (File: f, Rel: Path.GetRelativePath(dir, f)[..^".json".Length]))
            .Where(m => m.Rel.ToLowerInvariant().Contains(name) && (parts.Length < 2 || m.Rel.ToLowerInvariant().Contains(parts[1])))
            .Where(m => modelsRoot is null || File.Exists(Path.Combine(modelsRoot, m.Rel)))
            .Select(m => m.File).OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (matches.Count == 0) return LoadConfigSnapshot.Unresolved(LoadConfigState.None, dir) with
            { Summary = "disk config yok -- LM Studio varsayilanlari" };
        // Several matches are not resolved by picking one; every path is named in a warning.
        if (matches.Count > 1) return LoadConfigSnapshot.Unresolved(LoadConfigState.Ambiguous, dir) with
            { Warnings = [$"'{modelKey}' icin {matches.Count} config dosyasi eslesti: {string.Join(", ", matches)}"] };
        try { return Parse(File.ReadAllText(matches[0]), matches[0]); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A read failure keeps the file path as source and the exception message as the only
            // warning.
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, matches[0]) with { Warnings = [e.Message] };
        }
    }

    public static LoadConfigSnapshot Parse(string json, string source)
    {
        // Lowercase hex SHA-256 of the UTF-8 text, computed before parsing so unparseable content
        // is still identified.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        Dictionary<string, JsonElement> load, op;
        try
        {
            // Trailing commas and comments are tolerated; a JsonException yields an Unreadable
            // snapshot that keeps the hash.
            var root = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }).RootElement;
            (load, op) = (Fields(root, "load"), Fields(root, "operation"));
        }
        catch (JsonException e)
        {
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, source) with { ContentHash = hash, Warnings = [$"disk config cozulemedi: {e.Message}"] };
        }

        const string P = "llm.prediction.";
        // Other operation fields with a set value go into the extra map as text.
        var known = new[] { "temperature", "topKSampling", "topPSampling", "minPSampling", "repeatPenalty" }.Select(k => P + k).ToHashSet();
        // Top-k is read as a double and cast, so a fractional 40.9 becomes 40.
        var prediction = new PredictionConfigSnapshot(Num(op, P + "temperature"), (int?)Num(op, P + "topKSampling"),
            Num(op, P + "topPSampling"), Num(op, P + "minPSampling"), Num(op, P + "repeatPenalty"),
            op.Where(f => !known.Contains(f.Key) && Value(f.Value) is { } v).ToDictionary(f => f.Key, f => Value(f.Value)!.Value.ToString()));
        var snapshot = new LoadConfigSnapshot
        {
            State = LoadConfigState.Found,
            Source = source,
            ContentHash = hash,
            ContextLength = (long?)Num(load, "llm.load.contextLength"),
            EvalBatchSize = (long?)Num(load, "llm.load.llama.evalBatchSize"),
            ParallelSessions = (long?)Num(load, "llm.load.numParallelSessions"),
            KCacheQuantization = Text(load, "llm.load.llama.kCacheQuantizationType"),
            VCacheQuantization = Text(load, "llm.load.llama.vCacheQuantizationType"),
            OffloadRatio = Num(load, "llm.load.llama.acceleration.offloadRatio"),
            Seed = (long?)Num(load, "llm.load.seed"),
            Prediction = prediction,
        };
        // Only present load fields appear, e.g. "ctx=8192 parallel=1"; invariant culture writes an
        // offload ratio of 0.5 with a dot.
        var summary = string.Join(" ", new[]
        {
            Part("ctx", snapshot.ContextLength), Part("K", snapshot.KCacheQuantization), Part("V", snapshot.VCacheQuantization),
            Part("offload", snapshot.OffloadRatio), Part("parallel", snapshot.ParallelSessions), Part("batch", snapshot.EvalBatchSize),
        }.Where(p => p is not null));
        // A file with none of the six summary fields still counts as Found, with a fixed summary.
        return snapshot with { Summary = summary.Length == 0 ? "disk config: yukleme alani yok" : summary };
    }

    private static Dictionary<string, JsonElement> Fields(JsonElement root, string section)
    {
        var map = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Entries need a string key and a value; a later duplicate key overwrites an earlier one,
        // and values are cloned to outlive the parsed document.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(section, out var s) && s.ValueKind == JsonValueKind.Object
            && s.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
            foreach (var f in fields.EnumerateArray())
                if (LmStudioJson.Str(f, "key") is { } key && f.TryGetProperty("value", out var v)) map[key] = v.Clone();
        return map;
    }

    /// <summary><c>{checked:false}</c> ayarlanmamis sayilir; <c>{checked:true,value}</c> degeri acilir.</summary>
    private static JsonElement? Value(JsonElement v) =>
        v.ValueKind != JsonValueKind.Object ? v
        : v.TryGetProperty("checked", out var c) && c.ValueKind == JsonValueKind.False ? null
        : v.TryGetProperty("value", out var inner) ? inner : null;

    /// <summary>
    /// A checked:false wrapper, a missing key or a non-number value all read as null.
    /// </summary>
    private static double? Num(Dictionary<string, JsonElement> map, string key) =>
        map.TryGetValue(key, out var raw) && Value(raw) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;

    private static string? Text(Dictionary<string, JsonElement> map, string key) =>
        map.TryGetValue(key, out var raw) && Value(raw) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    private static string? Part(string name, object? value) =>
        value is null ? null : $"{name}={Convert.ToString(value, CultureInfo.InvariantCulture)}";
}
