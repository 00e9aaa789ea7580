using PriroTec.AgentCli;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>Kume oncesi CLI saglik kontrolunun girdisi.</summary>
public sealed class CliHealthOptions
{
    public required string ModelKey { get; init; }
    public string BaseUrl { get; init; } = CliProbeOptions.DefaultBaseUrl;
    public string AuthToken { get; init; } = CliProbeOptions.DefaultAuthToken;
    public bool Frontier { get; init; }
    public ClaudeCliLauncher Launcher { get; init; } = ClaudeCliLauncher.WslDefault;
    public TimeSpan InitTimeout { get; init; } = CliHealthCheck.DefaultInitTimeout;
}
