/*
 * Finds the first path that two turn scopes both claim and returns it relative for messages; null
 * means no overlap was found.
 */
using System.Linq;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

internal static class TurnScopeOverlap
{
    public static string? Find(TurnScope incoming, TurnScope other)
    {
        var incomingAll = incoming.Kind == TurnScopeKind.WholeRepo;
        var otherAll = other.Kind == TurnScopeKind.WholeRepo;
        if (incomingAll && otherAll)
        {
            return ConductorMessages.Text("turn.scope.overlap#whole.repo");
        }
        // A whole-repo scope overlaps the first path the other scope lists. A whole-repo scope
        // against an empty path list gives null.
        if (incomingAll)
        {
            return other.Paths.Select(RepoPaths.Relative).FirstOrDefault();
        }
        if (otherAll)
        {
            return incoming.Paths.Select(RepoPaths.Relative).FirstOrDefault();
        }
        // When one path covers another, the narrower path is the overlap unless either scope's
        // region excludes it; for example, src against src/api overlaps at src/api.
        foreach (var path in incoming.Paths)
        {
            foreach (var turn in other.Paths)
            {
                var narrower = RepoPaths.Covers(path, turn) ? turn
                    : RepoPaths.Covers(turn, path) ? path
                    : null;
                if (narrower is not null && !incoming.Excludes(narrower) && !other.Excludes(narrower))
                {
                    return RepoPaths.Relative(narrower);
                }
            }
        }
        return null;
    }
}
