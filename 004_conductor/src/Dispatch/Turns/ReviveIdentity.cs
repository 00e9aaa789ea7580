/*
 * String constants for taking over turns. TakenOverOutcomes lists three takeover results: taken,
 * already owned and closed. TurnTakeOverCodes holds error codes for a coordinator that is
 * required, unresolved or unmeasured, for no open turns, and for a missing reason.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TakenOverOutcomes
{
    public const string Taken = "taken";
    public const string AlreadyOwned = "already-owned";
    public const string Closed = "closed";
}

public static class TurnTakeOverCodes
{
    public const string CoordinatorRequired = "turn.takeover.coordinator.required";
    public const string CoordinatorUnresolved = "turn.takeover.coordinator.unresolved";
    public const string CoordinatorUnmeasured = "turn.takeover.coordinator.unmeasured";
    public const string NoOpenTurns = "turn.takeover.no.open.turns";
    public const string ReasonRequired = "turn.takeover.reason.required";
}
