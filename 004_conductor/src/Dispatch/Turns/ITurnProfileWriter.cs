/*
 * Exposes a profile sync editor name, and applies a session surface with residual-off entries to a
 * worktree.
 */
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnProfileWriter
{
    string ProfileSyncEditor { get; }

    IReadOnlyList<string> ApplySessionSurface(string worktreePath, IEnumerable<string> residualOff);
}
