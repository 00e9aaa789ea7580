using PriroTec.Conductor.Agents;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One entry of the project's occupant register: the per-worktree owner
/// grounded in a live agent host.
/// </summary>
public sealed record TurnLaneOccupant(
    string Worktree,
    string Id,
    string Host,
    string Describe,
    TurnLedgerEntry? Entry = null,
    TurnView? View = null,
    string? HostCode = null
)
{
    /// <summary>
    /// The host's substrate lexeme (<see cref="TurnLaneHost.Alive"/> /
    /// <see cref="TurnLaneHost.Dead"/> / <see cref="TurnLaneHost.NotInRoster"/>)
    /// — the machine-facing code; <see cref="Describe"/>
    /// stays the display form. Null on hand-built rows.
    /// </summary>
    public string? HostCode { get; init; } = HostCode;
}

/// <summary>
/// The <see cref="TurnLaneOccupant.Host"/> lexicon: each lexeme is the
/// message text for one state of the recorded agent host.
/// </summary>
public static class TurnLaneHost
{
    public static string Alive => Text("turn.lane.host.alive");

    public static string Dead => Text("turn.lane.host.dead");

    /// <summary>
    /// The worktree's host id is not in the published roster — the agent
    /// retired without releasing its ownership marker.
    /// </summary>
    public static string NotInRoster => Text("turn.lane.host.not.in.roster");

    /// <summary>The host could not be measured — the lane does not know.</summary>
    public static string Unmeasured => Text("turn.lane.host.unmeasured");

    /// <summary>
    /// A <c>--serve</c> turn's host minted but not yet accepted — not a dead host.
    /// </summary>
    public static string Unborn => Text("turn.lane.host.unborn");

    /// <summary>
    /// The active exchange is not yet accepted, but the agent's own live
    /// registry already holds it, keyed to the dispatch id.
    /// </summary>
    public static string AwaitingBuild => Text("turn.lane.host.awaiting.build");

    public static string Text(string code) => code switch
    {
        "turn.lane.host.alive" => ConductorMessages.Text("turn.lane.host#alive"),
        "turn.lane.host.dead" => ConductorMessages.Text("turn.lane.host#dead"),
        "turn.lane.host.not.in.roster" => ConductorMessages.Text("turn.lane.host#not.in.roster"),
        "turn.lane.host.unmeasured" => ConductorMessages.Text("turn.lane.host#unmeasured"),
        "turn.lane.host.unborn" => ConductorMessages.Text("turn.lane.host#unborn"),
        "turn.lane.host.awaiting.build" => ConductorMessages.Text("turn.lane.host#awaiting.build"),
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "host kodu kapali kumede yok"),
    };
}
