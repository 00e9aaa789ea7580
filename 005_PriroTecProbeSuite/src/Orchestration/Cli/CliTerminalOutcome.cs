namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// The CLI transcript's terminal outcome: whether a terminal close was seen and
/// whether it was clean.
/// </summary>
public readonly record struct CliTerminalOutcome(bool Clean, string? ErrorReason)
{
    /// <summary>No terminal event was seen.</summary>
    public static readonly CliTerminalOutcome NotSeen = new(false, null);

    /// <summary>The CLI closed with a clean outcome.</summary>
    public static readonly CliTerminalOutcome CleanClose = new(true, null);
}
