namespace PriroTec.Conductor.Probes;

/// <summary>
/// Machine-branchable error codes of a rejected CLI health check.
/// </summary>
public static class CliHealthCodes
{
    /// <summary>The CLI did not become healthy within the init timeout.</summary>
    public const string InitTimeout = "probe.cli.health.init.timeout";
    /// <summary>The CLI process could not be started.</summary>
    public const string NotStarted = "probe.cli.health.not.started";
    /// <summary>The CLI exited before initialization completed.</summary>
    public const string ExitedBeforeInit = "probe.cli.health.exited";

    /// <summary>All CLI health codes.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        InitTimeout,
        NotStarted,
        ExitedBeforeInit
    ];
}
