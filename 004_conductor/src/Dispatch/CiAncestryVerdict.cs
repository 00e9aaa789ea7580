namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Pure per-commit verdict for the superseded-CI-failure guard: whether a commit's own CI conclusion
/// is still load-bearing given the repo's current <c>main</c>. A failed CI is a false alarm only when the
/// commit is a strict ancestor of <c>origin/main</c>; it stays blocking when it is <c>main</c> itself or
/// not on <c>main</c>'s first-parent line. Kept free of git/HTTP so the merge verdict that depends on it
/// can be driven with synthetic commit sets.
/// </summary>
public sealed record CiAncestryVerdict(string Commit, string Verdict, int? ExitCode, string Detail);
