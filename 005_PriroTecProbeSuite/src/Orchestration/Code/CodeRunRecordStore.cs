/*
 * Reads run directories from disk and turns each one into a scored CodeRunReport. Discover walks
 * the tree for folders that hold run.json. Load reads taskId and repeat from run.json, the
 * optional stdout.jsonl text and the optional ground-truth.json outcome, then passes all three
 * with the scenario to CodeRunSignalDetector.Detect. LoadAll, ModelKeys and CorpusIds each call
 * Discover again and re-read run.json on their own. The private Text and Int helpers return null
 * for a missing or wrongly typed field, so callers pick their own fallbacks.
 */
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
///     Ham kosum kaydinin okuyucusu: bir kosum dizini (<c>run.json</c> + <c>stdout.jsonl</c> +
///     varsa <c>ground-truth.json</c>) okunur ve skorlanir.
/// </summary>
public static class CodeRunRecordStore
{
    public const string StdoutFileName = "stdout.jsonl";
    public const string RunFileName = "run.json";

    /// <summary>
    /// A folder counts as a run when run.json sits directly inside it; stdout.jsonl and
    /// ground-truth.json may be absent.
    /// </summary>
    public static bool IsRunDirectory(string dir) => File.Exists(Path.Combine(dir, RunFileName));

    /// <summary>
    ///     Kok altindaki tum kosum dizinleri (<c>run.json</c> tasiyan dizinler), sirali olarak.
    /// </summary>
    public static IReadOnlyList<string> Discover(string root)
    {
        // A missing root gives an empty list rather than letting EnumerateDirectories throw.
        if (!Directory.Exists(root)) return [];
        // Only subdirectories are listed, so a run.json placed directly in root is not found. The
        // ordinal sort gives LoadAll, ModelKeys and CorpusIds the same culture-independent order.
        return Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
            .Where(IsRunDirectory)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Bir kosum dizinini okur + skorlar.</summary>
    public static CodeRunReport Load(string runDir, CodeTaskScenario scenario)
    {
        var runPath = Path.Combine(runDir, RunFileName);
        if (!File.Exists(runPath)) throw new FileNotFoundException($"kosum kaydi yok: {runDir}", runPath);
        var root = JsonDocument.Parse(File.ReadAllText(runPath)).RootElement;
        // taskId is required, and a missing or non-string value throws. repeat falls back to 1
        // when it is absent or not a JSON number.
        var taskId = Text(root, "taskId") ?? throw new InvalidOperationException($"{runPath}: taskId yok");
        var repeat = Int(root, "repeat") ?? 1;

        var stdoutPath = Path.Combine(runDir, StdoutFileName);
        // A null stdout is passed to Detect as is when the file is missing.
        var stdout = File.Exists(stdoutPath) ? File.ReadAllText(stdoutPath) : null;

        // Without ground truth, all four checks become NotRun with an explanatory note, and the
        // failed-case list is null rather than empty.
        var outcome = LoadOutcome(runDir, taskId, repeat) ?? new CodeRunOutcome(
            taskId, repeat, CodeCheck.NotRun, CodeCheck.NotRun, CodeCheck.NotRun, CodeCheck.NotRun,
            "yer-gercegi kaydi yok (ground-truth.json) -- kosum notlanamaz", null);

        return new CodeRunReport(outcome, CodeRunSignalDetector.Detect(outcome, stdout, scenario));
    }

    /// <summary>Kosum kumesindeki TUM kosumlar.</summary>
    public static IReadOnlyList<CodeRunReport> LoadAll(string runSetDir, CodeTaskScenario scenario)
    {
        var reports = new List<CodeRunReport>();
        foreach (var dir in Discover(runSetDir))
            reports.Add(Load(dir, scenario));

        return reports;
    }

    /// <summary>Kosum kumesindeki ayirt edici model kimlikleri (birlestirme onu denetler).</summary>
    public static IReadOnlySet<string> ModelKeys(string runSetDir)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in Discover(runSetDir))
        {
            // Runs whose model is missing, non-string or empty are skipped, so they add no key.
            var model = Text(JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, RunFileName))).RootElement, "model");
            if (!string.IsNullOrEmpty(model)) keys.Add(model);
        }

        return keys;
    }

    /// <summary>Kosum kumesindeki corpusId'ler (ayni-set sinirinin denetimi).</summary>
    public static IReadOnlySet<string> CorpusIds(string runSetDir)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in Discover(runSetDir))
        {
            var corpus = Text(JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, RunFileName))).RootElement,
                "corpusId");
            // As in ModelKeys, a missing or empty corpusId is ignored, and duplicates collapse in
            // the set.
            if (!string.IsNullOrEmpty(corpus)) ids.Add(corpus);
        }

        return ids;
    }

    // ---- yer-gercegi okuyucusu ----

    private static CodeRunOutcome? LoadOutcome(string runDir, string taskId, int repeat)
    {
        var path = Path.Combine(runDir, "ground-truth.json");
        if (!File.Exists(path)) return null;
        var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        // taskId and repeat from ground-truth.json win, and the values from run.json are used only
        // when these fields are absent or of the wrong type.
        return new CodeRunOutcome(
            Text(root, "taskId") ?? taskId,
            Int(root, "repeat") ?? repeat,
            Check(root, "gate"),
            Check(root, "repoBuild"),
            Check(root, "repoSuite"),
            Check(root, "acceptance"),
            Text(root, "instrumentBlock"),
            Strings(root, "failedAcceptanceCases"));
    }

    /// <summary>
    /// Matching ignores case. A missing, non-string or unrecognised value becomes NotRun instead of
    /// failing the load.
    /// </summary>
    private static CodeCheck Check(JsonElement root, string name) =>
        Enum.TryParse<CodeCheck>(Text(root, name), true, out var c) ? c : CodeCheck.NotRun;

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// GetInt32 throws when the number does not fit an int, for example 1.5.
    /// </summary>
    private static int? Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    private static IReadOnlyList<string> Strings(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return [];
        // Null array entries become "" and are then dropped together with empty strings, so ["a",
        // null, ""] yields ["a"].
        return v.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList();
    }
}
