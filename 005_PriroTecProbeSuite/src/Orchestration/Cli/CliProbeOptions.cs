using PriroTec.AgentCli;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// Everything the CLI suites' launch needs, written once: the route address the CLI is
/// pointed at, the bearer, and the launcher it is started through.
public sealed class CliProbeOptions
{
    public required string OutDir { get; init; }
    public required string RunId { get; init; }

    public ClaudeCliLauncher Launcher { get; init; } = ClaudeCliLauncher.WslDefault;

    public bool Frontier { get; init; }

    public string BaseUrl { get; init; } = DefaultBaseUrl;
    public string AuthToken { get; init; } = DefaultAuthToken;

    public const string DefaultBaseUrl = "http://localhost:5100/local-anthropic";
    public const string DefaultAuthToken = "lmstudio";

    public string WorkRoot { get; init; } = Path.Combine(Path.GetTempPath(), "probe-ecli");
    public int LoopCutThreshold { get; init; } = 6;
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);

    public long? DeclaredContextTokens { get; init; }

    public long? MaxOutputTokens { get; init; }

    /// A stable label for the arm this launch is half of, such as `stock`, `paired` or
    /// `orchestrator`.
    public string Arm { get; init; } = "orchestrator";

    public string? ObservationBaseUrl { get; init; }
}
