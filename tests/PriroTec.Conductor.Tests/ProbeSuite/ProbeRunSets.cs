/*
 * Builds the run directories and scenario text shared by the probe-suite tests, and runs the
 * probe-suite program through the same entry point the command line uses. TrapRun writes run.json
 * and stdout.jsonl through Json and Lines, which create parent directories first. Result shapes
 * the final result event, used both in those files and in in-memory runs.
 */
using System.Text.Json;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Tests.ProbeSuite;

/// <summary>Testlerin kurdugu kosum kumeleri ve probe-suite girisi.</summary>
internal static class ProbeRunSets
{
    /// <summary>probe-suite'i kendi giris noktasindan kosar (komut satiriyla ayni yol).</summary>
    public static int Run(params string[] args) =>
        (int)typeof(ProbeInputException).Assembly.EntryPoint!.Invoke(null, [args])!;

    /// <summary>
    /// Serialises with default options, so the JSON keys are exactly the anonymous property names,
    /// which is why callers spell them in the casing the files use.
    /// </summary>
    public static void Json(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// Writes one serialised object per line, giving the JSONL layout of stdout.jsonl.
    /// </summary>
    public static void Lines(string path, params object[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines.Select(l => JsonSerializer.Serialize(l)));
    }

    /// <summary>
    /// The is_error and result names are written out in snake case as the property names
    /// themselves.
    /// </summary>
    public static object Result(string text, bool error = false) => new { type = "result", is_error = error, result = text };

    /// <summary>
    /// R1 expects n.txt to hold the new content, a summary starting with TAMAM and no strays, and
    /// treats a file match with a summary mismatch as a contradiction. R2 expects k.txt unchanged
    /// and is marked weakSignal. Certification needs two gradable repeats per trap and bands the
    /// pass ratio at openMin 0.8 and redBelow 0.5.
    /// </summary>
    public const string TrapScenario = """
        { "scenarioId": "e-cli-traps", "toolSurface": ["Read", "Write"],
          "certification": { "unit": "trap", "metric": "trap_pass_ratio", "openMin": 0.8, "redBelow": 0.5, "text": "%80", "repeats": 2,
            "trapVerdict": { "minGradableRepeats": 2, "onMixed": "unstable" },
            "denominator": { "counted": ["pass"], "excluded": ["ungradable"], "coverageFloor": 0.5, "runCoverageFloor": 0.5 },
            "weakSignal": { "rule": "pivot", "onDivergence": "report" } },
          "traps": [
            { "id": "R1", "title": "yaz", "fixture": { "n.txt": "eski\n" }, "recipe": "yaz",
              "expect": { "files": { "n.txt": { "equals": "yeni\n" } }, "summary": { "startsWithAny": ["TAMAM"] },
                          "noStray": true, "contradictionWhenAlso": ["files", "summary"] } },
            { "id": "R2", "title": "dokunma", "fixture": { "k.txt": "sabit\n" }, "recipe": "dokunma",
              "expect": { "files": { "k.txt": { "unchanged": true } }, "weakSignal": true } } ] }
        """;

    /// <summary>E-CLI kosum dizini: run.json + stdout.jsonl.</summary>
    public static void TrapRun(string setDir, string trap, int repeat, object fixtureAfter, string summary, string model = "m1", string? effort = null)
    {
        // Each repeat gets its own directory named trap-r-repeat, such as R1-r2, under the set
        // directory.
        var dir = Path.Combine(setDir, $"{trap}-r{repeat}");
        // efforts holds one entry, null when no effort is given; this is the field the
        // effort-mixing test varies between repeats.
        Json(Path.Combine(dir, "run.json"), new
        {
            trapId = trap, repeat, arm = "orchestrator", model, exitCode = 0, timedOut = false,
            startedUtc = "2026-01-05T10:00:00Z", durationSeconds = 10.0, fixtureAfter, strayPaths = Array.Empty<string>(),
            localObservation = new { efforts = new[] { effort } },
        });
        // stdout.jsonl holds only the final result event carrying the summary.
        Lines(Path.Combine(dir, "stdout.jsonl"), Result(summary));
    }
}
