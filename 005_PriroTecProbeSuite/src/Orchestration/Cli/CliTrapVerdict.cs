namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Tek kosumun notu: Borderline = celisik sinyal, Ungradable = enstruman engeli.</summary>
public enum CliTrapVerdict
{
    Pass,
    Fail,
    Borderline,
    Ungradable,
}
