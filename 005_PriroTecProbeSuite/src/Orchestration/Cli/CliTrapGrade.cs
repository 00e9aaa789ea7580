namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Bir kosumun notu ve nedenleri (grade.json).</summary>
public sealed record CliTrapGrade(
    string TrapId,
    int Repeat,
    CliTrapVerdict Verdict,
    IReadOnlyList<string> Reasons,
    bool WeakSignal);
