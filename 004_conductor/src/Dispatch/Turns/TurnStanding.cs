/*
 * String constants name the standings a turn can have, and two predicates sort them into groups.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnStanding
{
    public const string Running = "running";
    public const string AwaitingLocalPrompt = "awaiting-local-prompt";
    public const string AwaitingInput = "awaiting-input";
    public const string AwaitingCoordinator = "awaiting-coordinator";
    public const string Idle = "idle";
    public const string Cooled = "cooled";
    public const string AwaitingBuild = "awaiting-build";
    public const string AwaitingBirth = "awaiting-birth";

    /// <summary>
    /// True only for AwaitingBuild and AwaitingBirth.
    /// </summary>
    public static bool IsLedgerOnly(string standing) => standing is AwaitingBuild or AwaitingBirth;

    /// <summary>
    /// True only for Running and AwaitingLocalPrompt.
    /// </summary>
    public static bool IsProcessingEvidence(string standing) => standing is Running or AwaitingLocalPrompt;
}
