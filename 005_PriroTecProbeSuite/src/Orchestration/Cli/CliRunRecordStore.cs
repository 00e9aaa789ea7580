using System.Text;
using System.Text.Json;
using PriroTec.AgentCli;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// Reads back the runs the probes wrote to disk.
///
/// A run record is either `run.json` or `meta.json`. Next to it there may be the
/// captured `stdout.jsonl` and a `work-after/` copy of the working tree.
public static class CliRunRecordStore
{
    public const string StdoutFileName = "stdout.jsonl";
    public const string RunFileName = "run.json";
    public const string MetaFileName = "meta.json";
    public const string WorkAfterDirName = "work-after";

    /// A directory holds a run record when it contains `run.json` or `meta.json`.
    public static bool IsRunDirectory(string dir) =>
        File.Exists(Path.Combine(dir, RunFileName)) || File.Exists(Path.Combine(dir, MetaFileName));

    /// Every directory under `root` that holds a run record, walking the whole tree, in
    /// ordinal order.
    public static IReadOnlyList<string> Discover(string root)
    {
        if (!Directory.Exists(root))
        {
            return new List<string>();
        }

        return Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
            .Where(IsRunDirectory)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
    }

    /// File name the run is read from: `run.json` at the run directory when present,
    /// else `meta.json`.
    public static string RecordFile(string runDir) =>
        File.Exists(Path.Combine(runDir, RunFileName))
            ? Path.Combine(runDir, RunFileName)
            : Path.Combine(runDir, MetaFileName);

    public static CliProbeRunResult Load(string runDir, CliTrapScenario scenario)
    {
        var metaPath = RecordFile(runDir);
        if (!File.Exists(metaPath))
        {
            throw new FileNotFoundException("kosum kaydi yok: " + runDir, metaPath);
        }

        var meta = JsonDocument.Parse(File.ReadAllText(metaPath)).RootElement;

        var stdoutPath = Path.Combine(runDir, StdoutFileName);
        var raw = File.Exists(stdoutPath) ? File.ReadAllText(stdoutPath) : "";

        var trapId = Text(meta, "trapId") ?? throw new ProbeInputException($"{metaPath}: trapId yok");
        var trap = scenario.Trap(trapId);

        var (declared, strays) = ReadGroundTruth(runDir, meta, trap, scenario);

        var scanner = new ToolProtocolScanner();
        scanner.Append(Encoding.UTF8.GetBytes(raw));
        var matrix = new RepeatedToolCallDetector(6);
        matrix.AppendAll(raw);

        var outcome = ClaudeLocalCliSuite.ParseTerminalOutcome(raw);
        return new CliProbeRunResult(
            trapId,
            Int(meta, "repeat") ?? 1,
            Text(meta, "arm") ?? "?",
            Text(meta, "model") ?? "?",
            Int(meta, "exitCode") ?? -1,
            Bool(meta, "timedOut") ?? false,
            TimeSpan.FromSeconds(Double(meta, "durationSeconds") ?? 0),
            scanner.SawToolUse,
            scanner.IsMalformed,
            runDir,
            Text(meta, "commandLine") ?? "",
            raw,
            "",
            scenario.ToolSurface,
            declared,
            strays,
            ClaudeLocalCliSuite.ParseAmbientSurface(raw),
            matrix.Tripped,
            matrix.RepeatCount,
            matrix.ToolName,
            ClaudeLocalCliSuite.ParseApiRetries(raw),
            ParseObservedEfforts(meta),
            outcome.ErrorReason,
            outcome.Clean,
            OutsideTreeWrites: null,
            ProcessDrain: CliDrainRecord.Read(meta));
    }

    private static IReadOnlyList<string>? ParseObservedEfforts(JsonElement meta)
    {
        // The distinct efforts seen across the observed requests, in ordinal order. When
        // there is no effort record the result is null, which is kept apart from a record
        // that is present but empty.
        if (!meta.TryGetProperty("localObservation", out var scope)
            || scope.ValueKind != JsonValueKind.Object
            || !scope.TryGetProperty("efforts", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        return
        [
            .. list.EnumerateArray()
                .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v!.Trim())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(v => v, StringComparer.Ordinal),
        ];
    }

    /// The two ground truths: the inline `fixtureAfter` (with its `strayPaths`), or the
    /// `workAfter/` tree copied off the guest.
    private static (
        IReadOnlyDictionary<string, string> DeclaredAfter,
        IReadOnlyList<string> StrayPaths) ReadGroundTruth(
            string runDir, JsonElement meta, CliTrap trap, CliTrapScenario scenario)
    {
        if (meta.TryGetProperty("fixtureAfter", out var fixtureAfter)
            && fixtureAfter.ValueKind == JsonValueKind.Object)
        {
            var declared = fixtureAfter.EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.GetString() ?? "", StringComparer.Ordinal);
            var strays = meta.TryGetProperty("strayPaths", out var s)
                         && s.ValueKind == JsonValueKind.Array
                ? s.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : [];
            return (declared, strays);
        }

        var workAfter = Path.Combine(runDir, WorkAfterDirName);
        var fixtureDir = Path.Combine(workAfter, scenario.FixtureDir);
        return (
            CliFixtureSnapshot.Capture(fixtureDir),
            CliFixtureSnapshot.StrayPaths(workAfter, fixtureDir, trap));
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static int? Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt32()
            : null;

    private static double? Double(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;

    private static bool? Bool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
}
