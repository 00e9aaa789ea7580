/*
 * Inventories, measures and removes lane worktrees and finds the clone that owns them.
 * ListLaneWorktreesAsync parses a clone's porcelain worktree listing into entries whose directory
 * name starts with LanePrefix, and ListHoldBranchesAsync reports whether each hold tip is already
 * in the clone's HEAD. MeasureLaneTreeAsync records a tree's HEAD, branch, dirty status and lane
 * commits not in the repository HEAD. RemoveLaneTreeAsync acts on that measure: it force-removes
 * the tree, prunes, and deletes the branch with -d, so git keeps an unmerged branch.
 */
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

// Serit agaclarinin envanteri, olcumu ve kaldirilmasi (LaneTreeRemovalService icin).
public sealed partial class WorktreeProvisioner
{
    /// <summary>
    /// A null input reads as empty; blank lines are dropped and each line is trimmed, which also
    /// strips the CR of CRLF output.
    /// </summary>
    public static string[] Lines(string? text) => (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Agacin ait oldugu ana deponun koku.</summary>
    public async Task<string> LaneTreeRepoAsync(string worktreePath, CancellationToken ct)
    {
        // From a linked worktree, --git-common-dir points at the main clone's shared git
        // directory; its parent goes to RepoRootOf.
        var common = await GitAsync(worktreePath, ["rev-parse", "--path-format=absolute", "--git-common-dir"], ct);
        if (!common.Success) throw Unmeasurable(worktreePath, common);
        return RepoRootOf(Path.GetDirectoryName(common.Stdout.Trim().TrimEnd('/', '\\'))!);
    }

    /// <summary>Dizini gitmis agaci hala taniyan (kaydi ya da dali olan) ilk klon; yoksa null.</summary>
    public async Task<string?> LocateGoneLaneTreeAsync(IReadOnlyList<string> clones, string worktreePath, string branch, CancellationToken ct)
    {
        // Paths are compared in full form and ignoring case.
        var full = Path.GetFullPath(worktreePath);
        foreach (var clone in clones)
        {
            var listed = await GitAsync(clone, ["worktree", "list", "--porcelain"], ct);
            // l[9..] drops the 9-character "worktree " prefix.
            var known = Lines(listed.Stdout).Any(l => l.StartsWith("worktree ", StringComparison.Ordinal)
                && string.Equals(Path.GetFullPath(l[9..]), full, StringComparison.OrdinalIgnoreCase));
            // A clone matches if it still lists the path or still has the branch, and the first
            // match in the given order wins.
            if (known || (await GitAsync(clone, ["rev-parse", "--verify", "-q", "refs/heads/" + branch], ct)).Success) return clone;
        }
        return null;
    }

    /// <summary>Hic iz birakmamis agac: olculecek bir sey yok.</summary>
    public static LaneTreeMeasure Untraced(string worktreePath, string branch)
        => new(null!, worktreePath, branch, false, null, null, string.Empty, null, []);

    /// <summary>Silme oncesi olcum: kirlilik (git status --porcelain) ve klonun HEAD'inde olmayan serit commit'leri.</summary>
    public async Task<LaneTreeMeasure> MeasureLaneTreeAsync(string repoPath, string worktreePath, string branch, CancellationToken ct)
    {
        // For a missing directory, head and current stay null and dirty stays empty; only the
        // branch tip is measured.
        var exists = Directory.Exists(worktreePath);
        string? head = null, current = null, dirty = string.Empty;
        if (exists)
        {
            head = await HeadAsync(worktreePath, ct);
            // A detached HEAD (empty) and a non-tree (null) both become null.
            current = await CurrentBranchAsync(worktreePath, ct) is { Length: > 0 } on ? on : null;
            var status = await GitAsync(worktreePath, ["status", "--porcelain"], ct);
            if (!status.Success) throw Unmeasurable(worktreePath, status);
            dirty = status.Stdout.Trim();
        }
        // With --verify -q, a missing branch fails quietly and leaves laneTip null.
        var tip = await GitAsync(repoPath, ["rev-parse", "--verify", "-q", "refs/heads/" + branch], ct);
        var laneTip = tip.Success ? tip.Stdout.Trim() : null;
        var unaccepted = new List<string>();
        // Both the branch tip and the tree HEAD are checked; nulls are dropped and Distinct avoids
        // logging the same commit twice.
        foreach (var commit in new[] { laneTip, head }.OfType<string>().Distinct())
        {
            // ^HEAD is the repository's HEAD, because the command runs in repoPath.
            var log = await GitAsync(repoPath, ["log", LaneCommit.LogFormat, commit, "^HEAD"], ct);
            if (!log.Success || LaneCommit.ParseLog(log.Stdout) is not { } commits) throw Unmeasurable(repoPath, log);
            // Duplicates are removed by description, keeping first-seen order.
            unaccepted.AddRange(commits.Select(c => c.Describe()).Where(d => !unaccepted.Contains(d)));
        }
        return new(repoPath, worktreePath, branch, exists, head, current, dirty, laneTip, unaccepted);
    }

    /// <summary>Agaci ve serit dalini kaldirir; klonun HEAD'ine girmemis dal yerinde birakilir.</summary>
    public async Task<LaneTreeRemoved> RemoveLaneTreeAsync(LaneTreeMeasure measure, CancellationToken ct)
    {
        // A null RepoPath means the tree left no git trace, so the directory is simply deleted
        // without git.
        if (measure.RepoPath is null)
        {
            if (Directory.Exists(measure.WorktreePath)) Directory.Delete(measure.WorktreePath, recursive: true);
            return new(false, false, null!);
        }
        var removed = false;
        if (measure.Exists)
        {
            // --force lets git remove a tree with local changes, so the earlier measure is what
            // records them.
            var remove = await GitAsync(measure.RepoPath, ["worktree", "remove", "--force", measure.WorktreePath], ct);
            if (!remove.Success)
                throw ConductorException.Instrument(LaneTreeRemoveFailedCode, ConductorMessages.Text(LaneTreeRemoveFailedCode,
                    ("path", measure.WorktreePath), ("exitCode", remove.ExitCode), ("stderr", remove.Stderr.Trim())),
                    null, ErrorParams.Of(("path", measure.WorktreePath), ("exitCode", remove.ExitCode), ("stderr", remove.Stderr.Trim())));
            removed = true;
        }
        // The prune result is ignored; it clears records of trees whose directories are gone.
        await GitAsync(measure.RepoPath, ["worktree", "prune"], ct);
        if (measure.LaneBranchTip is null) return new(removed, false, null!);
        // git refuses -d for an unmerged branch, so a branch with unaccepted commits is kept and
        // reported with git's stderr.
        var deleted = await GitAsync(measure.RepoPath, ["branch", "-d", measure.LaneBranch], ct);
        return deleted.Success
            ? new(removed, true, null!)
            : new(removed, false, CodedText.Of(LaneRemovalCodes.BranchKept, ConductorMessages.Text(LaneRemovalCodes.BranchKept,
                ("branch", measure.LaneBranch), ("stderr", deleted.Stderr.Trim())), ("branch", measure.LaneBranch)));
    }

    /// <summary>Klondaki serit agaclari: kok/uygulama-anahtari/prepare-serit bicimindeki kayitli worktree'ler.</summary>
    public async Task<IReadOnlyList<LaneWorktreeEntry>> ListLaneWorktreesAsync(string clone, CancellationToken ct)
    {
        var listed = await GitAsync(clone, ["worktree", "list", "--porcelain"], ct);
        if (!listed.Success)
            throw ConductorException.Instrument(LaneInventoryUnmeasuredCode, ConductorMessages.Text(LaneInventoryUnmeasuredCode,
                ("clone", clone), ("exitCode", listed.ExitCode), ("stderr", listed.Stderr.Trim())));
        var entries = new List<LaneWorktreeEntry>();
        // Porcelain entries are separated by blank lines; CRs are removed first so that the "\n\n"
        // split also works on CRLF output.
        foreach (var block in listed.Stdout.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = Lines(block);
            // A block without a worktree line, or whose directory name lacks LanePrefix, is
            // skipped.
            var path = fields.FirstOrDefault(f => f.StartsWith("worktree ", StringComparison.Ordinal))?[9..];
            var name = path is null ? null : Path.GetFileName(path.TrimEnd('/', '\\'));
            if (name is null || !name.StartsWith(LanePrefix, StringComparison.Ordinal)) continue;
            // Field returns the text after "key "; for example, "branch refs/heads/x" yields
            // "refs/heads/x", and the prefix is stripped below.
            string? Field(string key) => fields.FirstOrDefault(f => f.StartsWith(key + " ", StringComparison.Ordinal))?[(key.Length + 1)..];
            // The second value is the parent directory's name and the third is the directory name
            // without LanePrefix; locked and prunable appear either bare or followed by a reason.
            entries.Add(new LaneWorktreeEntry(path!, Path.GetFileName(Path.GetDirectoryName(path!.TrimEnd('/', '\\')))!,
                name[LanePrefix.Length..], Field("HEAD"), Field("branch")?.Replace("refs/heads/", ""),
                fields.Any(f => f == "locked" || f.StartsWith("locked ", StringComparison.Ordinal)),
                fields.Any(f => f == "prunable" || f.StartsWith("prunable ", StringComparison.Ordinal))));
        }
        return entries;
    }

    /// <summary>Klondaki hold dallari; Accepted: ucu klonun HEAD'inde mi (olculemezse null).</summary>
    public async Task<IReadOnlyList<HoldBranchState>> ListHoldBranchesAsync(string clone, CancellationToken ct)
    {
        var warnings = new List<string>();
        var holds = await ListHoldsAsync(clone, warnings, ct);
        // ListHoldsAsync adds a warning only when the listing fails, so here that failure becomes
        // an exception.
        if (warnings.Count > 0) throw ConductorException.Instrument(LaneInventoryUnmeasuredCode, warnings[0]);
        var states = new List<HoldBranchState>();
        foreach (var hold in holds)
        {
            // --is-ancestor exits 0 when the tip is in HEAD and 1 when it is not; any other code,
            // such as an unknown object, gives null.
            var contained = await GitAsync(clone, ["merge-base", "--is-ancestor", hold.Tip, "HEAD"], ct);
            states.Add(new(hold.Owner.HoldBranch, hold.Tip, contained.ExitCode switch { 0 => true, 1 => false, _ => null }));
        }
        return states;
    }

    /// <summary>
    /// where is the path whose git call failed; the exception is returned for callers to throw.
    /// </summary>
    private static ConductorException Unmeasurable(string where, ProcessResult result) => ConductorException.Instrument(LaneTreeUnmeasuredCode,
        ConductorMessages.Text(LaneTreeUnmeasuredCode, ("where", where), ("exitCode", result.ExitCode), ("stderr", result.Stderr.Trim())),
        null, ErrorParams.Of(("where", where), ("detail", result.Stderr.Trim())));
}
