namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Kirmizi saglik sonucunun nedeni.</summary>
public enum CliHealthFailure
{
    NotStarted,
    InitTimeout,
    ExitedBeforeInit,
}
