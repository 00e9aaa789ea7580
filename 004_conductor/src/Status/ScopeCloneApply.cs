using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Dispatch.Turns.Locks;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Status;

/// <summary>A project's main clone, read for scope work: the branch it is on (clones are
/// supposed to sit on <c>main</c>), whether code work would leave it dirty, its HEAD, and the
/// queued manifest recorded AT HEAD -- that recorded revision is the conflict check's exact
/// base.</summary>
public sealed record ScopeCloneBase(
    string ClonePath,
    string? Branch,
    string? BaseCommit,
    string? Manifest,
    IBuildTreeView? Tree,
    IReadOnlyList<ScopeApplyBlocker> Blockers);

/// <summary>What the preview's edit produced against a measured clone: blockers (the clone
/// or its edit is not applicable -- no caller approval can override them) and the resulting
/// diff/text, or the validation that rejected the edit.</summary>
public sealed record ScopeClonePlan(
    IReadOnlyList<ScopeApplyBlocker> Blockers,
    string? Text = null,
    string? Diff = null,
    ConductorException? Invalid = null);

/// <summary>Measures a project's main clone and commits a manifest edit on its branch
/// -- the write half of the scope apply path: it answers "why can't I write into
/// this clone" with the cause and the stated next step.</summary>
public sealed class ScopeCloneApply
{
    private readonly IProcessRunner runner;
    private readonly IProjectCheckoutStore checkouts;
    private readonly RepoRootLock repoLock;
    private readonly ScopeManifestCommitter committer;
    private readonly IOptions<ConductorOptions> options;

    public ScopeCloneApply(
        IProcessRunner runner,
        IProjectCheckoutStore checkouts,
        RepoRootLock repoLock,
        ScopeManifestCommitter committer,
        IOptions<ConductorOptions> options)
    {
        this.runner = runner;
        this.checkouts = checkouts;
        this.repoLock = repoLock;
        this.committer = committer;
        this.options = options;
    }

    private string ScopesFile => options.Value.Worktree.ScopesFile;

    /// <summary>The registered main clone of a project, or null when none is registered.</summary>
    public string? CloneOf(string project)
        => checkouts.List().FirstOrDefault(c => string.Equals(
            c.Project, project?.Trim(), StringComparison.OrdinalIgnoreCase))?.Path;

    /// <summary>Reads one clone's branch, cleanliness and HEAD manifest. Blockers are causes
    /// plus the step that fixes them; nothing here writes.</summary>
    /// <param name="alsoRead">Passed through to <see cref="CommitBuildTreeView.LoadAsync"/>
    /// when the clone's build tree is loaded at HEAD.</param>
    public async Task<ScopeCloneBase> MeasureAsync(
        string project, string clone, CancellationToken ct,
        Func<string, bool>? alsoRead = null)
    {
        var blockers = new List<ScopeApplyBlocker>();
        ProcessResult branchRun = await runner.RunAsync("git",
            ["symbolic-ref", "-q", "--short", "HEAD"], clone, null, null, null, ct);
        var branch = branchRun is { Success: true, Stdout: var stdout } && stdout.Trim() is { Length: > 0 } tb
            ? tb : null;
        if (!branchRun.Success && branchRun.ExitCode != 1)
            blockers.Add(Unreadable(clone, $"dal okunamadi (git symbolic-ref exit {branchRun.ExitCode}: {branchRun.Stderr.Trim()})"));
        else
        {
            var expected = ExpectedBranch(project, clone);
            if (expected is null)
                blockers.Add(ScopeApplyBlocker.Of("scope.apply.branch.unset",
                    $"{clone} klonunun ana dal ayari yazilmamis; Uygula hangi dala yazdigini dogrulayamaz. " +
                    "Ayar: PUT /project-checkouts/expected-branch {project, path, branch} (COORDINATOR-RUNBOOK H5).",
                    ("clone", clone), ("branch", branch), ("writeAt", "PUT /project-checkouts/expected-branch {project, path, branch} (COORDINATOR-RUNBOOK H5)")));
            else if (!string.Equals(branch, expected, StringComparison.Ordinal))
                blockers.Add(ScopeApplyBlocker.Of("scope.apply.branch.not.main",
                    $"{clone} klonu ana dal '{expected}' uzerinde degil " +
                    $"({(branch is null ? "detached HEAD" : "'" + branch + "' dalinda")}); " +
                    $"Uygula yalniz ana dala commit atar.",
                    ("clone", clone), ("branch", branch), ("expected", expected)));
        }

        ProcessResult status = await runner.RunAsync("git",
            ["status", "--porcelain", "--untracked-files=no"], clone, null, null, null, ct);
        if (!status.Success)
            blockers.Add(Unreadable(clone, $"agac durumu okunamadi (git status exit {status.ExitCode}: {status.Stderr.Trim()})"));
        else
        {
            var changedLines = status.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (changedLines.Length > 0)
                blockers.Add(ScopeApplyBlocker.Of("scope.apply.clone.dirty",
                    clone + " klonunda commit'lenmemis degisiklik var:" + Environment.NewLine + string.Join(Environment.NewLine, changedLines),
                    ("clone", clone), ("changes", changedLines.ToList())));
        }

        ProcessResult head = await runner.RunAsync("git", ["rev-parse", "HEAD"], clone, null, null, null, ct);
        if (!head.Success)
        {
            blockers.Add(Unreadable(clone, $"HEAD okunamadi (git rev-parse exit {head.ExitCode}: {head.Stderr.Trim()})"));
            return new(clone, branch, null, null, null, blockers);
        }
        WorktreeScopesFile.HeadReading manifest = await WorktreeScopesFile.ReadAtHeadAsync(runner, clone, ScopesFile, ct);
        if (manifest.Failure is { } manifestFailure)
        {
            blockers.Add(ScopeApplyBlockers.ManifestUnreadable(manifestFailure));
            return new(clone, branch, head.Stdout.Trim(), null, null, blockers);
        }
        IBuildTreeView tree = await CommitBuildTreeView.LoadAsync(
            runner, clone, "HEAD", new CommitBuildTreeView.BlobCache(), ct, alsoRead);
        return new(clone, branch, head.Stdout.Trim(), manifest.Text ?? string.Empty, tree, blockers);
    }

    /// <summary>Measures the clone under the repo-root lock, lets the preview's edit produce
    /// the result, and commits it. The first blocker found -- while measuring or in the
    /// plan -- is thrown; a HEAD that moved away from the previewed base is refused.</summary>
    public async Task<ScopeApplyReport> ApplyAsync(
        string project, string clone, string? baseCommit, string? message,
        Func<ScopeCloneBase, ScopeClonePlan> plan, CancellationToken ct,
        Func<string, bool>? alsoRead = null)
    {
        if (string.IsNullOrWhiteSpace(baseCommit))
            throw ConductorException.Rejected("scope.apply.base.required",
                "baseCommit zorunlu: onizlemenin dondurdugu klon HEAD'i. Onaylanan diff o tabana " +
                "gore kuruldu. Hicbir sey YAZILMADI.", null, null);
        var text = CommitText(message) ?? throw ConductorException.Rejected("scope.apply.message.empty",
            "commit mesajinin basligi bos. Hicbir sey YAZILMADI.", null, null);
        return await repoLock.RunAsync(
            WorktreeProvisioner.RepoRootOf(clone),
            async () =>
            {
                ScopeCloneBase measured = await MeasureAsync(project, clone, ct, alsoRead);
                ScopeClonePlan built = plan(measured);
                var blockers = measured.Blockers.Concat(built.Blockers).ToList();
                if (blockers.Count > 0)
                    throw Blocked(blockers[0]);
                if (built is not { Text: var manifestText, Diff: { } diff } || manifestText is null)
                    throw built.Invalid ?? ConductorException.Rejected(
                        "scope.apply.edit.invalid", "duzenleme uygulanamadi. Hicbir sey YAZILMADI.", null, null);
                if (!string.Equals(measured.BaseCommit, baseCommit.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw ScopeManifestCommitter.BaseMoved(
                        measured.BaseCommit, baseCommit.Trim(),
                        $"klon HEAD'i {measured.BaseCommit}, onizleme {baseCommit} uzerinde kuruldu. " +
                        "Hicbir sey YAZILMADI: onizlemeyi yenileyin.");
                var committed = await committer.CommitAsync(
                    clone, ScopesFile, measured.BaseCommit, manifestText, text, ct);
                return new ScopeApplyReport(project, clone, measured.Branch, committed, diff,
                        "commit " + measured.Branch + " dalinda; push yapilmadi -- push sende.");
            },
            ct);
    }

    /// <summary>The commit text with line endings normalized and surrounding whitespace
    /// trimmed, or null when the subject line is blank.</summary>
    internal static string? CommitText(string? message)
    {
        var normalized = (message ?? string.Empty).Replace("\r\n", "\n");
        return normalized.Split('\n')[0].Trim().Length == 0
            ? null
            : normalized.Trim();
    }

    /// <summary>The branch registered for the clone, or null when none is set or the
    /// checkout store fails in an expected way.</summary>
    private string? ExpectedBranch(string project, string clone)
    {
        try
        {
            return checkouts.Find(project, RepoRootNormalizer.Normalize(clone))?.ExpectedBranch;
        }
        catch (Exception error) when (ExpectedFailures.IsExpected(error))
        {
            return null;
        }
    }

    private static ScopeApplyBlocker Unreadable(string clone, string error)
        => ScopeApplyBlocker.Of("scope.apply.clone.unreadable", clone + ": " + error,
            ("clone", clone), ("error", error));

    /// <summary>The exception for a blocker: a dirty clone or a clone off its main branch is
    /// a conflict, any other blocker a rejection.</summary>
    internal static ConductorException Blocked(ScopeApplyBlocker blocker)
    {
        if (blocker.Code is "scope.apply.clone.dirty" or "scope.apply.branch.not.main")
            return ConductorException.Conflict(blocker.Code,
                blocker.Detail + " Hicbir sey YAZILMADI.", null, blocker.Params);
        return ConductorException.Rejected(blocker.Code,
            blocker.Detail + " Hicbir sey YAZILMADI.", null, blocker.Params);
    }
}
