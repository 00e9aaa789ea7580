/*
 * Runs ScopeManifestCommitter with a real process runner against a new git repository whose main
 * branch holds one manifest commit. The approved text is committed on that base, and then the same
 * call with the now stale base is shown to be refused.
 */
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Status;

namespace PriroTec.Conductor.Tests.Status;

public sealed class ScopeManifestCommitTests : TempDirTest
{
    private const string File = "worktree-scopes.json";
    /// <summary>
    /// Builds the repository with a manifest holding an empty object and returns that commit's id
    /// as the base.
    /// </summary>
    private string Base()
    {
        Git(dir, "init", "-q", "-b", "main");
        Git(dir, "config", "user.name", "t");
        Git(dir, "config", "user.email", "t@t");
        System.IO.File.WriteAllText(Path.Combine(dir, File), "{}\n");
        Git(dir, "add", File);
        Git(dir, "commit", "-q", "-m", "taban");
        return Git(dir, "rev-parse", "HEAD");
    }

    [Fact]
    public async Task Apply_CommitsTheApprovedTextOnTheBaseOnly()
    {
        var baseCommit = Base();
        var committer = new ScopeManifestCommitter(new ProcessRunner());
        const string text = "{ \"web\": { \"cone\": [\"src/web\"] } }\n";

        var commit = await committer.CommitAsync(dir, File, baseCommit, text, "kapsam kaydi ekle web", CancellationToken.None);

        // The new commit's parent is the base, so it was made directly on top of it.
        Assert.Equal(baseCommit, Git(dir, "rev-parse", commit + "^"));
        // The Git helper trims its output, so the expected text is trimmed too.
        Assert.Equal(text.Trim(), Git(dir, "show", commit + ":" + File));
        Assert.Equal("kapsam kaydi ekle web", Git(dir, "log", "-1", "--format=%s"));

        // HEAD has moved past baseCommit, so a second commit against the old base must throw and
        // leave HEAD on the first commit.
        var moved = await Assert.ThrowsAsync<ConductorException>(() =>
            committer.CommitAsync(dir, File, baseCommit, "{}\n", "tekrar", CancellationToken.None));
        Assert.Equal("scope.apply.base.moved", moved.Code);
        Assert.Equal(commit, Git(dir, "rev-parse", "HEAD"));
    }
}
