/*
 * Supplies a worktree's settings path, maps a configured permission mode, and lists the self-write
 * deny entries.
 */
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnPermissionWriter
{
    string SettingsPath(string worktreePath);

    string PermissionMode(string configured);

    IReadOnlyList<string> SelfWriteDeny { get; }
}
