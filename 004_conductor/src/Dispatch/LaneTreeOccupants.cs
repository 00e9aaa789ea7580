/*
 * Finds which open turns occupy a given worktree. ReadAsync optionally reads the session roster
 * and combines it with the ledger's open entries through TurnLaneOccupancy.Of and In. It returns
 * the resulting rows together with any reconcile problems.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Shared open-tree occupant lookup for turn messaging and lane lifecycle.</summary>
public sealed class LaneTreeOccupants
{
    private Turns.ITurnLedger? _ledger;
    private Turns.TurnSessionHost? _sessions;

    public LaneTreeOccupants(Turns.ITurnLedger? ledger = null, Turns.TurnSessionHost? sessions = null)
    {
        _ledger = ledger;
        _sessions = sessions;
    }

    public async Task<(IReadOnlyList<Turns.TurnLaneOccupant> Rows, IReadOnlyList<CodedText> Problems)> ReadAsync(
        string worktreePath, CancellationToken cancellationToken)
    {
        IReadOnlyList<Turns.TurnView> snapshot = System.Array.Empty<Turns.TurnView>();
        IReadOnlyList<CodedText> problems = System.Array.Empty<CodedText>();
        if (_sessions is not null)
        {
            // With no session host, the snapshot and the problems both stay empty. The ledger
            // entries are still used, and the absence of problems is passed on as true.
            var (current, _, reconcileProblems, _) = await _sessions.ReadRosterCodedAsync(
                false, cancellationToken, false);
            snapshot = current;
            problems = reconcileProblems;
        }
        // The problem-free flag is derived from the roster read, so any reconcile problem changes
        // what Of receives. The same problems are also handed back to the caller.
        var rows = Turns.TurnLaneOccupancy.In(
            Turns.TurnLaneOccupancy.Of(snapshot, _ledger?.ListOpen() ?? System.Array.Empty<Turns.TurnLedgerEntry>(), problems.Count == 0),
            worktreePath);
        return (rows, problems);
    }
}
