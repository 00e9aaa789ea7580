namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Tek tuzak kosumu yapan enstruman.</summary>
public interface ICliProbeSuite
{
    Task<CliProbeRunResult> RunTrapAsync(
        string modelKey, CliTrapScenario scenario, CliTrap trap, CliProbeOptions options, int repeat = 1, CancellationToken ct = default);
}
