using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Calisma agacinin .git isaretcisi ve deponun geri isaretcisi goreli olmali; mutlak olan
/// <c>git worktree repair --relative-paths</c> ile onarilir.</summary>
public static class WorktreePointer
{
    /// <summary>null: isaretciler goreli (ya da onarildi); aksi halde nedeni.</summary>
    public static async Task<string?> EnsureRelativeAsync(IProcessRunner runner, string repoPath, string treePath,
        IReadOnlyList<string> gitConfig, CancellationToken cancellationToken)
    {
        var link = Path.Combine(treePath, ".git");
        if (!File.Exists(link)) return "no .git file in " + treePath;
        var gitdir = Target(link);
        if (gitdir is null) return "unreadable .git file in " + treePath;
        var back = Path.Combine(Path.GetFullPath(Path.Combine(treePath, gitdir)), "gitdir");
        if (!Path.IsPathRooted(gitdir) && File.Exists(back) && Target(back) is { } b && !Path.IsPathRooted(b))
            return null;
        var repaired = await runner.RunAsync("git", [.. gitConfig, "worktree", "repair", "--relative-paths", treePath],
            repoPath, cancellationToken: cancellationToken);
        return repaired.Success ? null : $"git worktree repair exit {repaired.ExitCode}: {repaired.Stderr.Trim()}";
    }

    // ".git" dosyasi "gitdir: X", geri isaretci dosyasi yalniz X tasir.
    private static string? Target(string file)
    {
        var text = File.ReadAllText(file).Trim();
        text = text.StartsWith("gitdir:", StringComparison.Ordinal) ? text[7..].Trim() : text;
        return text.Length == 0 ? null : text;
    }
}
