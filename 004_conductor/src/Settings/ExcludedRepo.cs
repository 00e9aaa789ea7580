namespace PriroTec.Conductor.Settings;

/// <param name="ReasonCode">stabil aciklama kodu (<see cref="ProjectRootExcludedCodes"/>);
/// istemci metni degil kodu konusur.</param>
public sealed record ExcludedRepo(string Path, string Reason)
{
    public string? ReasonCode { get; init; }
}

/// <summary>Proje koku dislama aciklama kodlari (<see cref="ExcludedRepo.ReasonCode"/>).</summary>
public static class ProjectRootExcludedCodes
{
    public const string WorktreeRoot = "project.root.excluded.worktree.root";

    public const string GitWorktree = "project.root.excluded.git.worktree";

    public static readonly IReadOnlyList<string> All =
        [WorktreeRoot, GitWorktree];
}
