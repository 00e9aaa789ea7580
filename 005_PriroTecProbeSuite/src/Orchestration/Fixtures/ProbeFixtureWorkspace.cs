using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>Diskte kurulu bir calisma alani. <c>Root</c> bizim gectigimiz kok, yazan degil.</summary>
public sealed record ProbeFixtureWorkspace(
    string Root,
    string VersionId,
    string ScenarioPath,
    string? CriteriaRoot,
    string? RepoRoot,
    string? BaselineSha,
    string? BaselineRef)
{
    /// <summary>Codebase varsa taban commit'i, yoksa null.</summary>
    public ProbeFixtureBaseline? Baseline => BaselineSha is null ? null : new(VersionId, BaselineSha);
}

/// <summary>Taban commit'i.</summary>
public sealed record ProbeFixtureBaseline(string VersionId, string CommitSha);

/// <summary>Calisma alani kurulamadi. Fixture bozuk ya da makinede git yok.</summary>
public sealed class ProbeFixtureWorkspaceException(string message) : Exception(message);

/// <summary>
/// Fixture'i diske kurar. Yalniz codebase'e git ile taban commit'i atilir.
/// </summary>
public static class ProbeFixtureWorkspaces
{
    public const string RepoDir = "repo";
    public const string CriteriaDir = "criteria";
    public const string ScenarioDir = "scenario";

    /// <summary>
    /// <paramref name="root"/> altina kurulu disk alanini doner. Var olani once silerim.
    /// </summary>
    public static ProbeFixtureWorkspace Materialize(string root, ProbeFixtureInput input)
    {
        root = Path.GetFullPath(root);
        Delete(root);
        Directory.CreateDirectory(root);

        var scenarioDir = Path.Combine(root, ScenarioDir);
        Directory.CreateDirectory(scenarioDir);
        var scenarioPath = Path.Combine(scenarioDir, Path.GetFileName(input.ScenarioFileName));
        File.WriteAllBytes(scenarioPath, input.Scenario);

        string? criteriaRoot = null;
        if (input.Criteria is { } criteria)
        {
            criteriaRoot = Path.Combine(root, CriteriaDir);
            Extract(criteria, criteriaRoot, "kriter");
        }

        string? repoRoot = null;
        string? baselineSha = null;
        if (input.Codebase is { } codebase)
        {
            repoRoot = Path.Combine(root, RepoDir);
            Extract(codebase, repoRoot, "kod tabani");
            baselineSha = CommitBaseline(repoRoot, $"probe fixture {input.VersionId} (baselineRef {input.BaselineRef})");
        }

        return new ProbeFixtureWorkspace(root, input.VersionId, scenarioPath, criteriaRoot, repoRoot, baselineSha, input.BaselineRef);
    }

    /// <summary>
    /// Tar.gz'i <paramref name="dir"/> altina acar, var olan dosyalarin uzerine yazmaz.
    /// Acilamayan ya da dizinin disina tasan arsiv <see cref="ProbeFixtureWorkspaceException"/>.
    /// </summary>
    public static void Extract(byte[] tarGz, string dir, string what)
    {
        Directory.CreateDirectory(dir);
        try
        {
            using var stream = new MemoryStream(tarGz);
            using var gzip = new GZipStream(stream, CompressionMode.Decompress);
            TarFile.ExtractToDirectory(gzip, dir, overwriteFiles: false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new ProbeFixtureWorkspaceException($"{what} arsivi acilamadi ({dir}): {ex.Message}");
        }
    }

    /// <summary>
    /// <c>git init</c> + <c>add --force</c> + <c>commit</c>, taban commit'inin SHA'sini doner.
    /// Kalici identity ayari vermiyorum.
    /// </summary>
    public static string CommitBaseline(string repoDir, string message)
    {
        try
        {
            ProbeFixtureGit.Bytes(repoDir, ["-c", "init.defaultBranch=fixture", "init", "--quiet"]);
            ProbeFixtureGit.Bytes(repoDir, ["config", "core.autocrlf", "false"]);
            // attributes yalniz commit icin; sonra siliyorum.
            var attributes = Path.Combine(repoDir, ".git", "info", "attributes");
            Directory.CreateDirectory(Path.GetDirectoryName(attributes)!);
            File.WriteAllText(attributes, "* -text -filter -ident\n", Encoding.ASCII);
            // commit.gpgsign=false: global imzalama ayari commit'i durdurmasin.
            ProbeFixtureGit.Bytes(repoDir, ["add", "--all", "--force", "--", "."]);
            ProbeFixtureGit.Bytes(repoDir, CommitEnv,
                ["-c", "commit.gpgsign=false", "commit", "--quiet", "--no-verify", "--allow-empty", "-m", message]);
            // -text/-filter/-ident yalniz commit'e gitti.
            File.Delete(attributes);
            return Encoding.UTF8.GetString(
                ProbeFixtureGit.Bytes(repoDir, ["rev-parse", "HEAD"])).Trim();
        }
        catch (Exception ex) when (ex is ProbeFixturePackException or IOException or UnauthorizedAccessException)
        {
            throw new ProbeFixtureWorkspaceException("taban commit'i kurulamadi (" + repoDir + "): " + ex.Message);
        }
    }

    public static void Delete(string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(root, recursive: true);
    }

    private static readonly IReadOnlyDictionary<string, string> CommitEnv = new Dictionary<string, string>
    {
        ["GIT_AUTHOR_NAME"] = "probe-fixture", ["GIT_AUTHOR_EMAIL"] = "probe-fixture@localhost",
        ["GIT_AUTHOR_DATE"] = "2000-01-01T00:00:00+0000",
        ["GIT_COMMITTER_NAME"] = "probe-fixture", ["GIT_COMMITTER_EMAIL"] = "probe-fixture@localhost",
        ["GIT_COMMITTER_DATE"] = "2000-01-01T00:00:00+0000",
    };
}
