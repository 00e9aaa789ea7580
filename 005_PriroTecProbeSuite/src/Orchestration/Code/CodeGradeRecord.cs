/*
 * Writes one run's ground-truth report as indented camelCase JSON to ground-truth.json inside the
 * run directory, creating that directory first. Enum fields are stored by name, and each layer is
 * stored with its id, check, exit code, duration and detail.
 */
using System.Text.Json;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Zemin-gerçek dayanak kaydı — ground-truth.json.
/// </summary>
public static class CodeGradeRecord
{
    public const string FileName = "ground-truth.json";
    public const int Version = 1;

    public static void Write(string runDir, CodeGroundTruthReport report)
    {
        Directory.CreateDirectory(runDir);
        var o = report.Outcome;
        // A null failed-acceptance list is written as an empty array. Durations are rounded to two
        // decimals of seconds, so 1.236 s becomes 1.24.
        var json = JsonSerializer.Serialize(new
        {
            Version,
            o.TaskId,
            o.Repeat,
            Verdict = o.Verdict.ToString(),
            FailureClass = o.FailureClass.ToString(),
            Gate = o.Gate.ToString(),
            RepoBuild = o.RepoBuild.ToString(),
            RepoSuite = o.RepoSuite.ToString(),
            Acceptance = o.Acceptance.ToString(),
            o.InstrumentBlock,
            FailedAcceptanceCases = o.FailedAcceptanceCases ?? Array.Empty<string>(),
            Layers = report.Layers.Select(l => new
            {
                l.LayerId,
                Check = l.Check.ToString(),
                l.ExitCode,
                Duration = Math.Round(l.Duration.TotalSeconds, 2),
                l.Detail,
            }),
        }, Json);
        // Replaces any earlier ground-truth file in the same directory.
        File.WriteAllText(Path.Combine(runDir, FileName), json);
    }

    /// <summary>
    /// Turns property names such as TaskId into taskId in the output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
