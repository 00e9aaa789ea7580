/*
 * Applies an attribution string to a worktree and returns a list of strings.
 */
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnAttributionWriter
{
    IReadOnlyList<string> Apply(string worktreePath, string attribution);
}
