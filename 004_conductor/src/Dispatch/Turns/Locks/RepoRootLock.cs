namespace PriroTec.Conductor.Dispatch.Turns.Locks;

public sealed class RepoRootLock(): KeyedPathLock("repo-root-locks", "repoRoot", "repoRootLock.active", "repo_root_locked_by_live_process");
