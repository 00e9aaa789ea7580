/*
 * Describes a request to take over a task's turns and the report it produces, where each
 * taken-over turn is built from a turn ledger entry plus an optional coordinator reading. A
 * separate rule decides from that reading whether the takeover must state a reason.
 */
using PriroTec.Conductor.Settings.Brand;
using PriroTec.Conductor.Settings.Paths;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TakeOverTurnsRequest(int TaskNumber, string TaskRef, string Coordinator, string Reason);

public sealed record TakeOverTurnsReport(
    string TaskRef,
    string Coordinator,
    string? CoordinatorSessionId,
    string Reason,
    IReadOnlyList<TakenOverTurn> Turns,
    IReadOnlyList<string> Warnings,
    TurnWaitCommand WaitCommand);

public sealed record TakenOverTurn(
    string DispatchId,
    string TurnId,
    string Address,
    string Lane,
    string? PreviousAddress,
    string? PreviousSessionId,
    string? PreviousLiveness,
    string Outcome)
{
    /// <summary>
    /// The previous address and session come from the coordinator recorded on the entry; previous
    /// liveness stays null when no reading was made.
    /// </summary>
    public static TakenOverTurn Of(TurnLedgerEntry entry, CoordinatorReading? reading, string outcome)
        => new(
            entry.DispatchId,
            entry.TurnId,
            entry.Address(),
            entry.Lane,
            entry.CoordinatorAddress,
            entry.CoordinatorSessionId,
            reading?.Liveness,
            outcome);
}

public static class TurnTakeOverRules
{
    /// <summary>Kayitli koordinator canli gorunuyorsa veya olculemediyse devir icin gerekce istenir.</summary>
    public static bool NeedsReason(CoordinatorReading? reading)
        => reading?.Liveness is "canli" or "canli-ad-degisti" or "olculemedi";
}
