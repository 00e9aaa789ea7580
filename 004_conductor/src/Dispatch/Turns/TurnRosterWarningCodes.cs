namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Advisory-warning codes the batch roster management response carries on the wire.</summary>
public static class TurnRosterWarningCodes
{
    /// <summary>The clear named a turn the host holds no live roster record for.</summary>
    public const string Unread = "turn.roster.warning.unread";

    /// <summary>Every warning code this build emits.</summary>
    public static readonly IReadOnlyList<string> All = [Unread];
}
