/*
 * Runs git against a repository directory, passing each argument separately and collecting stdout
 * as raw bytes and stderr as text. Bytes is the checked entry point that the other helpers build
 * on. Succeeds turns the exit code into a bool instead of throwing on it, but a git that cannot be
 * started still becomes ProbeFixturePackException there too.
 */
using System.Diagnostics;
using System.Text;

namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>
/// Paket ureticisinin git cagrilari: stdout ham bayt olarak alinir (blob ve arsiv ikili olabilir);
/// sifirdan farkli cikis <see cref="ProbeFixturePackException"/>.
/// </summary>
public static class ProbeFixtureGit
{
    public static byte[] Bytes(string repoRoot, params string[] args) => Bytes(repoRoot, null, args);

    public static byte[] Bytes(string repoRoot, IReadOnlyDictionary<string, string>? environment, string[] args)
    {
        var (exit, stdout, stderr) = Run(repoRoot, environment, args);
        return exit == 0 ? stdout
            : throw new ProbeFixturePackException($"git {string.Join(' ', args)} dustu (exit {exit}): {stderr.Trim()}");
    }

    public static bool Succeeds(string repoRoot, params string[] args) => Run(repoRoot, null, args).Exit == 0;

    /// <summary>
    /// ^{commit} peels a tag to its commit and fails for anything that isn't one, so the trimmed
    /// output is a single commit hash.
    /// </summary>
    public static string ResolveCommit(string repoRoot, string revision) =>
        Encoding.UTF8.GetString(Bytes(repoRoot, "rev-parse", "--verify", revision + "^{commit}")).Trim();

    /// <summary><c>git ls-tree</c>: her girdi icin tur (blob/tree) ve repo koku gore yol.</summary>
    public static IReadOnlyList<(string Type, string Path)> ListTree(string repoRoot, string revision, string path, bool recursive)
    {
        // -z separates entries with NUL and leaves paths unquoted; -r lists the entries inside
        // subtrees instead of the subtree entries themselves.
        string[] args = recursive ? ["ls-tree", "-r", "-z", revision, "--", path] : ["ls-tree", "-z", revision, "--", path];
        // Each entry is "mode type object<TAB>path", so "100644 blob 1a2b\tdocs/a.md" gives
        // ("blob", "docs/a.md"); splitting on the first tab only keeps any tab inside a path.
        return Encoding.UTF8.GetString(Bytes(repoRoot, args))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t', 2))
            .Select(p => (p[0].Split(' ')[1], p[1]))
            .ToList();
    }

    private static (int Exit, byte[] Stdout, string Stderr) Run(string repoRoot, IReadOnlyDictionary<string, string>? environment, string[] args)
    {
        var info = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add("-C");
        info.ArgumentList.Add(repoRoot);
        foreach (var a in args) info.ArgumentList.Add(a);
        foreach (var (k, v) in environment ?? new Dictionary<string, string>()) info.Environment[k] = v;
        try
        {
            using var process = System.Diagnostics.Process.Start(info)!;
            // stderr is drained concurrently while stdout is copied, so git can't stall on a full
            // stderr pipe before stdout ends.
            var stderr = process.StandardError.ReadToEndAsync();
            using var stdout = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(stdout);
            process.WaitForExit();
            return (process.ExitCode, stdout.ToArray(), stderr.Result);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Process.Start throws Win32Exception when the git executable can't be found or
            // launched.
            throw new ProbeFixturePackException("git baslatilamadi: " + e.Message);
        }
    }
}
