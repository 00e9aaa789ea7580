namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// A WORKTREE'S LAST USE — a session worktree path and the time of its most recent writing turn
/// across every dispatch.
/// </summary>
public sealed record TurnWorktreeUse(string WorktreePath, DateTimeOffset LastAt);
