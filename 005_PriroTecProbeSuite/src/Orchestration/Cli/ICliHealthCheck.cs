namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>CLI saglik kontrolu (servisin kapisi ve probe-suite ayni kontrolu kullanir).</summary>
public interface ICliHealthCheck
{
    Task<CliHealthResult> RunAsync(CliHealthOptions options, CancellationToken ct = default);
}
