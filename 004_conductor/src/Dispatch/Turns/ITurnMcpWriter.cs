/*
 * Applies a named surface to a worktree and returns a list of strings.
 */
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnMcpWriter
{
    IReadOnlyList<string> Apply(string worktreePath, string surface);
}
