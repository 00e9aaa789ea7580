using System.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Status;

namespace PriroTec.Conductor.Tests.Status;

public sealed class ScopeManifestCommitTests : IDisposable
{
    private const string File = "worktree-scopes.json";
    private readonly string repo = Directory.CreateTempSubdirectory("conductor-scope-").FullName;

    public void Dispose() => Directory.Delete(repo, true);

    private string Git(params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = repo, RedirectStandardOutput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output.Trim();
    }

    private string Base()
    {
        Git("init", "-q", "-b", "main");
        Git("config", "user.name", "t");
        Git("config", "user.email", "t@t");
        System.IO.File.WriteAllText(Path.Combine(repo, File), "{}\n");
        Git("add", File);
        Git("commit", "-q", "-m", "taban");
        return Git("rev-parse", "HEAD");
    }

    [Fact]
    public async Task Apply_CommitsTheApprovedTextOnTheBaseOnly()
    {
        var baseCommit = Base();
        var committer = new ScopeManifestCommitter(new ProcessRunner());
        const string text = "{ \"web\": { \"cone\": [\"src/web\"] } }\n";

        var commit = await committer.CommitAsync(repo, File, baseCommit, text, "kapsam kaydi ekle web", CancellationToken.None);

        Assert.Equal(baseCommit, Git("rev-parse", commit + "^"));
        Assert.Equal(text.Trim(), Git("show", commit + ":" + File));
        Assert.Equal("kapsam kaydi ekle web", Git("log", "-1", "--format=%s"));

        var moved = await Assert.ThrowsAsync<ConductorException>(() =>
            committer.CommitAsync(repo, File, baseCommit, "{}\n", "tekrar", CancellationToken.None));
        Assert.Equal("scope.apply.base.moved", moved.Code);
        Assert.Equal(commit, Git("rev-parse", "HEAD"));
    }
}
