using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Kosum dizinine <c>grade.json</c> yazar (GradedStepReader bunu okur).</summary>
public static class CliGradeRecord
{
    public const string FileName = "grade.json";

    public static string Write(string runDir, CliTrapGrade grade)
    {
        Directory.CreateDirectory(runDir);
        var path = Path.Combine(runDir, FileName);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            trapId = grade.TrapId,
            repeat = grade.Repeat,
            verdict = grade.Verdict.ToString(),
            reasons = grade.Reasons,
            weakSignal = grade.WeakSignal,
        }, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }
}
