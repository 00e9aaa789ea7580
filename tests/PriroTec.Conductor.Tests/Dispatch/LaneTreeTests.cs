/*
 * Runs WorktreeProvisioner against real git repositories created under the temp directory. The
 * first test builds a lane worktree by hand, then checks that listing, repository lookup,
 * measurement and removal agree as the lane's one commit goes from unaccepted to merged into main.
 * The second provisions a new worktree at an older commit, with git calls sent through a runner
 * that redirects them to a script under the test repository root. Each test first runs `git init
 * -b main` and an empty commit, so HEAD resolves before any worktree exists.
 */
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns.Locks;

namespace PriroTec.Conductor.Tests.Dispatch;

public sealed class LaneTreeTests : TempDirTest
{
    // Serit agaci: kok/uygulama-anahtari/prepare-serit; kabul edilmemis commit ve kirlilik olculur, kabulden sonra dal da silinir.
    [Fact]
    public async Task Lane_tree_is_listed_measured_and_removed_with_its_branch()
    {
        var repo = Directory.CreateDirectory(Path.Combine(dir, "repo")).FullName;
        var tree = Path.Combine(dir, "trees", "acme-app", "prepare-dev");
        const string branch = "conductor/prepare-acme-app-dev";
        Git(repo, "init", "-q", "-b", "main");
        Git(repo, "commit", "-q", "--allow-empty", "-m", "base");
        Git(repo, "worktree", "add", "-q", "-b", branch, tree);
        var provisioner = new WorktreeProvisioner(new ProcessRunner(), Options.Create(new ConductorOptions()), new RepoRootLock());

        // The tree sits at trees/acme-app/prepare-dev, and the test expects the listing to report
        // app key "acme-app" and lane "dev" from that layout, with the branch the worktree was
        // added on.
        var entry = Assert.Single(await provisioner.ListLaneWorktreesAsync(repo, default));
        Assert.Equal(("acme-app", "dev", branch), (entry.AppKey, entry.Lane, entry.Branch));
        Assert.Equal(repo, await provisioner.LaneTreeRepoAsync(tree, default));

        File.WriteAllText(Path.Combine(tree, "a.txt"), "a");
        Git(tree, "add", "a.txt");
        Git(tree, "commit", "-q", "-m", "T#1 Faz 1: a");
        File.WriteAllText(Path.Combine(tree, "b.txt"), "b");
        // At this point the commit exists only on the lane branch and b.txt is written but never
        // added, so one unaccepted commit and a dirty b.txt are both expected.
        var before = await provisioner.MeasureLaneTreeAsync(repo, tree, branch, default);
        Assert.Contains("T#1 Faz 1: a", Assert.Single(before.Unaccepted!));
        Assert.Contains("b.txt", before.Dirty);

        // Fast-forwarding main onto the lane branch puts the commit on main, so the second
        // measurement finds nothing unaccepted; removal is then given that accepted measurement.
        Git(repo, "merge", "-q", "--ff-only", branch);
        var accepted = await provisioner.MeasureLaneTreeAsync(repo, tree, branch, default);
        Assert.Empty(accepted.Unaccepted!);

        var removed = await provisioner.RemoveLaneTreeAsync(accepted, default);
        Assert.True(removed.TreeRemoved && removed.BranchDeleted);
        Assert.False(Directory.Exists(tree));
        Assert.Empty(await provisioner.ListLaneWorktreesAsync(repo, default));
    }

    // Yeni serit agaci istenen temel commit'ten acilir, deponun HEAD'inden degil.
    [Fact]
    public async Task Fresh_worktree_starts_at_the_given_base_commit()
    {
        var repo = Directory.CreateDirectory(Path.Combine(dir, "repo")).FullName;
        Git(repo, "init", "-q", "-b", "main");
        Git(repo, "commit", "-q", "--allow-empty", "-m", "base");
        // The base commit is captured before a second commit moves the repository's HEAD past it,
        // so the final assertion passes only if the worktree opens at this commit.
        var baseSha = Git(repo, "rev-parse", "HEAD");
        Git(repo, "commit", "-q", "--allow-empty", "-m", "next");
        var provisioner = new WorktreeProvisioner(new StubGit(), Options.Create(new ConductorOptions()), new RepoRootLock());

        // This eight-argument overload passes baseSha to ProvisionCoreAsync; the tree path does
        // not exist yet, so it is created with `git worktree add --relative-paths <path> -B
        // conductor/lane <baseSha>` and then given an identity for role "dev".
        var info = await provisioner.ProvisionAsync(repo, Path.Combine(dir, "tree"), "conductor/lane", baseSha, "dev", "", null, default);

        Assert.Equal(baseSha, await provisioner.HeadAsync(info.Path, default));
    }

    // README'deki gibi git 2.48'in yerine gecen stubs/bin/git ile kosar (2.39'da --relative-paths yok)
    private sealed class StubGit : IProcessRunner
    {
        private readonly ProcessRunner real = new();

        /// <summary>
        /// Every call goes to a real ProcessRunner; only the file name "git" is swapped for the
        /// script path, while arguments, working directory, environment and line callbacks pass
        /// through unchanged.
        /// </summary>
        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, string? workingDirectory = null,
            IReadOnlyDictionary<string, string>? environment = null, Action<string>? onOutputLine = null,
            Action<string>? onErrorLine = null, CancellationToken cancellationToken = default)
            => real.RunAsync(fileName == "git" ? Path.Combine(TestRepo.Root, "stubs", "bin", "git") : fileName,
                arguments, workingDirectory, environment, onOutputLine, onErrorLine, cancellationToken);
    }
}
