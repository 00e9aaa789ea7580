/*
 * Applies a turn's execution profile and local model values to a worktree and returns a list of
 * strings.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnBackendEnvWriter
{
    IReadOnlyList<string> Apply(string worktreePath, TurnExecutionProfile profile, LocalModelValues local);
}
