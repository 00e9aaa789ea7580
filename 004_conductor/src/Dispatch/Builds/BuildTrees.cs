using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The builder's disposable working trees and the package-manager setup in them.
/// Every tree is a detached <c>git worktree</c> under one reserved root.
/// </summary>
public sealed class BuildTrees
{
    /// <summary>The marker recording which package-lock hash a tree's dependencies were installed for — proof of an equal one, never mere presence.</summary>
    public const string DependencyMarker = ".conductor-lock-sha256";
    /// <summary>The resolved-dependency directory.</summary>
    public const string DependencyDirectory = "node_modules";
    /// <summary>The committed dotnet-tools manifest restored before any build step.</summary>
    public const string DotnetToolsManifest = ".config/dotnet-tools.json";
    /// <summary>The platform npm launcher resolved from PATH on Windows.</summary>
    public const string WindowsNpm = "npm.cmd";

    private const int PathChunk = 100;

    /// <summary>Long paths on Windows, per command.</summary>
    public static readonly string[] LongPathsConfig = ["-c", "core.longPaths=true"];

    private readonly IProcessRunner runner;
    private readonly IOptions<ConductorOptions> options;
    private readonly ConductorSettings? settings;

    public BuildTrees(IProcessRunner processRunner, IOptions<ConductorOptions> options,
        ConductorSettings? settings = null)
    {
        runner = processRunner;
        this.options = options;
        this.settings = settings;
    }

    private BuildServiceSettings BuildSettings => options.Value.BuildService;

    // --- Paths --------------------------------------------------------------

    /// <summary>The verify tree of the source whose main checkout is <paramref name="repoPath"/>.</summary>
    /// <remarks>Without a configured verify root the tree lives under the
    /// <c>WorktreeRoot</c>, in a reserved <c>_verify</c> subdirectory. The
    /// directory name is unique and stable per source path.</remarks>
    public string VerifyTreePath(string project, string repoPath)
    {
        string? root = BuildSettings.VerifyRoot;
        if (string.IsNullOrWhiteSpace(root))
        {
            string? worktreeRoot = ConductorSettings.WorktreeRootOf(settings, options.Value)
                ?? throw ConductorException.Rejected("build.tree.unconfigured",
                    ConductorMessages.Text("build.tree.unconfigured"));
            root = Path.Combine(worktreeRoot, "_verify");
        }
        string full = RepoPaths.Full(repoPath);
        string leaf = Path.GetFileName(full);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToLowerInvariant())))[..8].ToLowerInvariant();
        return Path.Combine(root, $"{project}-{leaf}-{hash}");
    }

    /// <summary>Resets the verify tree to exactly <paramref name="commit"/>: a worktree already there is
    /// force-checked-out, anything else is replaced by a fresh detached worktree; untracked files other
    /// than the dependency directory are cleaned.</summary>
    /// <returns>The verified HEAD on success; otherwise the reason the tree could not be given the code it is built from.</returns>
    public async Task<(string? Head, string? Failure)> ResetVerifyTreeAsync(string repoPath, string treePath,
        string commit, CancellationToken cancellationToken)
    {
        ProcessResult revision = await GitAsync(repoPath, cancellationToken, "rev-parse", "--verify", "--quiet", commit + "^{commit}");
        string sha = revision.Stdout.Trim();
        if (!revision.Success || sha.Length == 0)
        {
            return (null, ConductorMessages.Text("build.tree.reset#commit.missing",
                ("commit", commit), ("repo", repoPath)));
        }

        if (await IsWorkTreeAsync(treePath, cancellationToken)
            && await WorktreePointer.EnsureRelativeAsync(runner, repoPath, treePath, LongPathsConfig, cancellationToken) is null)
        {
            ProcessResult forced = await GitAsync(treePath, cancellationToken, "checkout", "--force", "--detach", sha);
            if (!forced.Success)
            {
                return (null, ConductorMessages.Text("build.tree.reset#checkout.failed",
                    ("exit", forced.ExitCode), ("stderr", forced.Stderr.Trim())));
            }
        }
        else
        {
            await GitAsync(repoPath, cancellationToken, "worktree", "prune");
            if (Directory.Exists(treePath))
            {
                // A directory at a reserved tree path that is not a usable worktree is
                // a leftover: clear it and make a fresh one.
                try { Directory.Delete(treePath, recursive: true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    return (null, ConductorMessages.Text("build.tree.reset#broken.undeletable",
                        ("tree", treePath), ("error", e.Message)));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(treePath)!);
            ProcessResult added = await GitAsync(repoPath, cancellationToken, AddDetached(treePath, sha));
            if (!added.Success)
            {
                return (null, ConductorMessages.Text("build.tree.reset#add.failed",
                    ("exit", added.ExitCode), ("stderr", added.Stderr.Trim())));
            }
        }

        ProcessResult cleaned = await GitAsync(treePath, cancellationToken, "clean", "-ffdx", "-e", DependencyDirectory);
        if (!cleaned.Success)
        {
            return (null, ConductorMessages.Text("build.tree.reset#clean.failed",
                ("exit", cleaned.ExitCode), ("stderr", cleaned.Stderr.Trim())));
        }

        ProcessResult head = await GitAsync(treePath, cancellationToken, "rev-parse", "HEAD");
        string actual = head.Stdout.Trim();
        return head.Success && string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase)
            ? (sha, null)
            : (null, ConductorMessages.Text("build.tree.reset#unverified",
                ("actual", actual), ("expected", sha)));
    }

    /// <summary>The acceptance land tree of the source whose main checkout is <paramref name="repoPath"/>.</summary>
    /// <remarks>The verify tree's own path with a constant <c>-accept</c>
    /// suffix — derived from the same canonical path, so it is stable across
    /// resumes.</remarks>
    public string AcceptTreePath(string project, string repoPath)
        => VerifyTreePath(project, repoPath) + "-accept";

    /// <summary>The proof-probe tree of the source whose main checkout is <paramref name="repoPath"/>, named after the probing job:
    /// <c>…/_verify/&lt;name&gt;-probe-&lt;8 chars of the job id&gt;</c>.</summary>
    public string ProbeTreePath(string project, string repoPath, string jobId)
        => VerifyTreePath(project, repoPath) + "-probe-" + jobId[..Math.Min(8, jobId.Length)];

    /// <summary>The scratch tree holding the old code of the failure proof gate: the
    /// same suffix scheme as <see cref="ProbeTreePath"/>.</summary>
    public string OldCodeTreePath(string project, string repoPath, string jobId)
        => VerifyTreePath(project, repoPath) + "-old-" + jobId[..Math.Min(8, jobId.Length)];

    /// <summary>One repo object — <c>git show &lt;commit&gt;:&lt;path&gt;</c> — read-only.</summary>
    public async Task<(string? Text, string? Failure)> ReadBlobAsync(string repoPath, string commit,
        string path, CancellationToken cancellationToken)
    {
        ProcessResult shown = await GitAsync(repoPath, cancellationToken, "show", commit + ":" + path);
        return shown.Success
            ? ((string?)shown.Stdout, null)
            : (null, ConductorMessages.Text("build.oldcode.blob.unread",
                ("path", path), ("commit", BuildChanges.Short(commit)), ("stderr", shown.Stderr.Trim())));
    }

    /// <summary>
    /// Prepares the old-code tree: a detached worktree at <paramref name="baseCommit"/>
    /// whose <paramref name="overlay"/> paths are set to their content at
    /// <paramref name="headCommit"/>; an overlay path absent there is deleted.
    /// </summary>
    public async Task<(string? Head, string? Failure)> PrepareOldCodeTreeAsync(string repoPath, string treePath,
        string baseCommit, string headCommit, IReadOnlyList<string> overlay, CancellationToken cancellationToken)
    {
        ProcessResult revision = await GitAsync(repoPath, cancellationToken, "rev-parse", "--verify", "--quiet", baseCommit + "^{commit}");
        string sha = revision.Stdout.Trim();
        if (!revision.Success || sha.Length == 0)
        {
            return (null, ConductorMessages.Text("build.tree.reset#commit.missing",
                ("commit", baseCommit), ("repo", repoPath)));
        }

        // The directory at this path is this source's own old-code tree (or a
        // leftover of one), so any residue there is replaced.
        if (Directory.Exists(treePath))
        {
            string? failure = await RemoveProbeTreeAsync(repoPath, treePath);
            if (failure is not null)
            {
                return (null, failure);
            }
        }
        await GitAsync(repoPath, cancellationToken, "worktree", "prune");
        Directory.CreateDirectory(Path.GetDirectoryName(treePath)!);
        ProcessResult added = await GitAsync(repoPath, cancellationToken, AddDetached(treePath, sha));
        if (!added.Success)
        {
            return (null, ConductorMessages.Text("build.tree.reset#add.failed",
                ("exit", added.ExitCode), ("stderr", added.Stderr.Trim())));
        }

        // The overlay paths take their content at the head commit.
        string? written = await SetFilesAsync(treePath, headCommit, overlay, cancellationToken);
        if (written is not null)
        {
            return (null, written);
        }
        ProcessResult head = await GitAsync(treePath, cancellationToken, "rev-parse", "HEAD");
        string actual = head.Stdout.Trim();
        return head.Success && string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase)
            ? (sha, null)
            : (null, ConductorMessages.Text("build.tree.reset#unverified",
                ("actual", actual), ("expected", sha)));
    }

    /// <summary>Sets the given paths of the tree back to their content at <paramref name="baseCommit"/>; a path absent there is deleted.</summary>
    public Task<string?> RevertOldCodeFilesAsync(string treePath, string baseCommit,
        IReadOnlyList<string> paths, CancellationToken cancellationToken)
        => SetFilesAsync(treePath, baseCommit, paths, cancellationToken);

    private async Task<string?> SetFilesAsync(string treePath, string commit, IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        HashSet<string> present = new(StringComparer.Ordinal);
        foreach (string[] chunk in paths.Chunk(PathChunk))
        {
            ProcessResult listed = await GitAsync(treePath, cancellationToken, ["ls-tree", "-r", "-z", "--name-only", commit, "--", .. chunk.Select(p => ":(literal)" + p)]);
            if (!listed.Success)
            {
                return ConductorMessages.Text("build.tree.oldcode#list.failed",
                    ("commit", BuildChanges.Short(commit)), ("exit", listed.ExitCode),
                    ("stderr", listed.Stderr.Trim()));
            }
            present.UnionWith(listed.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries));
        }
        foreach (string[] chunk in paths.Where(present.Contains).Chunk(PathChunk))
        {
            ProcessResult reverted = await GitAsync(treePath, cancellationToken, ["checkout", commit, "--", .. chunk.Select(p => ":(literal)" + p)]);
            if (!reverted.Success)
            {
                return ConductorMessages.Text("build.tree.oldcode#checkout.failed",
                    ("commit", BuildChanges.Short(commit)), ("exit", reverted.ExitCode),
                    ("stderr", reverted.Stderr.Trim()));
            }
        }
        foreach (string path in paths.Where(p => !present.Contains(p)))
        {
            string file = Path.Combine(treePath, path);
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return ConductorMessages.Text("build.tree.oldcode#delete.failed",
                    ("path", path), ("error", e.Message));
            }
        }
        return null;
    }

    // --- Failure proof gate: the probe tree -----------------------------------

    /// <summary>
    /// Prepares a probe tree: a fresh detached worktree at <paramref name="commit"/>,
    /// then one <c>git apply --whitespace=nowarn</c> of <paramref name="patchFile"/>.
    /// The probe must change something in the tree.
    /// </summary>
    public async Task<(string? Head, string? Failure)> PrepareProbeTreeAsync(
        string repoPath, string treePath, string commit,
        string patchFile,
        CancellationToken cancellationToken)
    {
        ProcessResult resolved = await GitAsync(repoPath, cancellationToken, "rev-parse", "--verify", "--quiet", commit + "^{commit}");
        string sha = resolved.Stdout.Trim();
        if (!resolved.Success || sha.Length == 0)
        {
            return (null, ConductorMessages.Text("build.tree.reset#commit.missing",
                ("commit", commit), ("repo", repoPath)));
        }

        if (Directory.Exists(treePath))
        {
            string? failure = await RemoveProbeTreeAsync(repoPath, treePath);
            if (failure is not null)
            {
                return (null, failure);
            }
        }
        await GitAsync(repoPath, cancellationToken, "worktree", "prune");
        Directory.CreateDirectory(Path.GetDirectoryName(treePath)!);
        ProcessResult added = await GitAsync(repoPath, cancellationToken, AddDetached(treePath, sha));
        if (!added.Success)
        {
            return (null, ConductorMessages.Text("build.tree.reset#add.failed",
                ("exit", added.ExitCode), ("stderr", added.Stderr.Trim())));
        }

        // The apply itself is the check; git's diagnostic goes to stderr.
        ProcessResult probed = await GitAsync(treePath, cancellationToken, "apply", "--whitespace=nowarn", patchFile);
        if (!probed.Success)
        {
            return (null, ConductorMessages.Text("build.tree.probe#apply.failed",
                ("exit", probed.ExitCode), ("stderr", probed.Stderr.Trim())));
        }

        ProcessResult head = await GitAsync(treePath, cancellationToken, "rev-parse", "HEAD");
        string actual = head.Stdout.Trim();
        if (!head.Success || !string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase))
        {
            return (null, ConductorMessages.Text("build.tree.reset#unverified",
                ("actual", actual), ("expected", sha)));
        }

        // Success means the overlay changed something — a zero-change probe is
        // a Technical Failure like any other.
        bool? dirty = await IsDirtyAsync(treePath, cancellationToken);
        return dirty == true
            ? (sha, null)
            : (null, dirty == null
                ? ConductorMessages.Text("build.tree.probe#status.unread", ("tree", treePath))
                : ConductorMessages.Text("build.tree.probe#no.change"));
    }

    /// <summary>
    /// Deletes a probe tree: removed through git, then whatever is left on disk,
    /// then a prune. Returns the residue failure when the directory is still there.
    /// </summary>
    public async Task<string?> RemoveProbeTreeAsync(string repoPath, string treePath)
    {
        // A doubled `--force` also removes a locked worktree.
        string? failure = null;
        try
        {
            ProcessResult removed = await GitAsync(repoPath, CancellationToken.None, "worktree", "remove", "--force", "--force", treePath);
            if (!removed.Success)
            {
                failure = removed.Stderr.Trim();
            }
            if (Directory.Exists(treePath))
            {
                Directory.Delete(treePath, recursive: true);
            }
            await GitAsync(repoPath, CancellationToken.None, "worktree", "prune");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            failure = e.GetType().Name + ": " + e.Message;
        }
        return Directory.Exists(treePath)
            ? ConductorMessages.Text("build.tree.probe#residue", ("tree", treePath), ("error", failure))
            : null;
    }

    // --- The lane probe -------------------------------------------------------

    /// <summary>Where a lane's branch stands: the HEAD commit and the binary diff of its uncommitted
    /// tracked changes. An unreadable state, any untracked file or an empty diff is reported as a failure.</summary>
    public async Task<(string? Head, string? Diff, CodedText? Failure)> ReadLaneProbeAsync(string treePath, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(treePath))
        {
            return (null, null, CodedText.Of("build.lane.state.unreadable",
                ConductorMessages.Text("build.lane.state.unreadable#head", ("tree", treePath))));
        }
        // `--verify --quiet HEAD` answers specifically about the lane's commit:
        // bare `rev-parse HEAD` echoes its argument when nothing resolves.
        ProcessResult? head = await GitAsync(treePath, cancellationToken, "rev-parse", "--verify", "--quiet", "HEAD");
        var sha = head?.Stdout.Trim() ?? "";
        if (head is null || !head.Success || sha.Length == 0)
        {
            return (null, null, CodedText.Of("build.lane.state.unreadable",
                ConductorMessages.Text("build.lane.state.unreadable#head", ("tree", treePath))));
        }
        ProcessResult listed = await GitAsync(treePath, cancellationToken, "--no-optional-locks", "ls-files",
            "--others", "--exclude-standard");
        if (!listed.Success)
        {
            return (null, null, CodedText.Of("build.lane.state.unreadable",
                ConductorMessages.Text("build.lane.state.unreadable#status", ("tree", treePath))));
        }
        var untracked = listed.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (untracked.Length > 0)
        {
            return (null, null, CodedText.Of("build.probe.untracked",
                ConductorMessages.Text("build.probe.untracked", ("tree", treePath),
                    ("files", string.Join(", ", untracked.Take(10))), ("count", untracked.Length))));
        }
        // `--binary` keeps binary changes in the diff; an empty diff leaves
        // nothing to retest.
        ProcessResult diffed = await GitAsync(treePath, cancellationToken, "--no-optional-locks", "diff", "--binary", "HEAD");
        if (!diffed.Success)
        {
            return (null, null, CodedText.Of("build.lane.state.unreadable",
                ConductorMessages.Text("build.probe.diff.unread", ("tree", treePath),
                    ("exit", diffed.ExitCode), ("stderr", diffed.Stderr.Trim()))));
        }
        if (diffed.Stdout.Trim().Length == 0)
        {
            return (null, null, CodedText.Of("build.probe.empty",
                ConductorMessages.Text("build.probe.empty", ("tree", treePath))));
        }
        return (sha, diffed.Stdout, null);
    }

    /// <summary>Reads a commit and, independently, its tree object; the tree
    /// hash is returned for the caller's stale-identity check.</summary>
    public async Task<(string? Commit, string? Tree, string? Failure)> ReadCommitTreeAsync(
        string workingDirectory, string revision, CancellationToken cancellationToken)
    {
        ProcessResult commit = await GitAsync(workingDirectory, cancellationToken, "rev-parse", "--verify", "--quiet", revision + "^{commit}");
        string sha = commit.Stdout.Trim();
        if (!commit.Success || sha.Length == 0)
        {
            return (null, null, ConductorMessages.Text("build.tree.commit.unread",
                ("revision", revision), ("directory", workingDirectory)));
        }
        ProcessResult tree = await GitAsync(workingDirectory, cancellationToken, "rev-parse", "--verify", "--quiet", sha + "^{tree}");
        string id = tree.Stdout.Trim();
        return tree.Success && id.Length > 0
            ? (sha, id, null)
            : (null, null, ConductorMessages.Text("build.tree.object.unread", ("revision", sha + "^{tree}"), ("exit", tree.ExitCode)));
    }

    /// <summary>True when the tree has any uncommitted work at all: an untracked
    /// file, or tracked content changed relative to HEAD; null when the status
    /// cannot be read.</summary>
    public async Task<bool?> IsDirtyAsync(string treePath, CancellationToken cancellationToken)
    {
        ProcessResult? status = await GitAsync(treePath, cancellationToken, "status", "--porcelain");
        if (status?.Success != true) return null;
        return status.Stdout.Trim().Length > 0;
    }

    // --- Dependencies in a disposable tree ------------------------------------

    /// <summary>
    /// Installs a manifest directory's dependencies with the committed lockfile —
    /// <c>npm ci</c> — unless this tree already carries dependencies
    /// installed for exactly that lockfile's content. Returns the lock identity
    /// and the install step's own result (null when none was needed).
    /// </summary>
    /// <remarks>A linked <c>node_modules</c> directory is removed and ordinary
    /// installation resumes; an installation whose marker matches but which has
    /// a gap is repaired. The marker is written only after the gate reports
    /// success, and its content must equal the current lockfile hash.</remarks>
    public async Task<(BuildLockHash Lock, BuildStepResult? Step)> EnsureDependenciesAsync(
        DispatchBuildGate gate, string treePath, string packageDir, string commit,
        CancellationToken cancellationToken)
    {
        string? hash = LockHash(Path.Combine(treePath, packageDir));
        if (hash is null)
        {
            return (new BuildLockHash(packageDir.TrimEnd('/', '\\') + "/package-lock.json", null,
                ConductorMessages.Text("build.lock.action#missing")), null);
        }
        string action = "npm ci";
        string nodeModules = Path.Combine(treePath, packageDir, DependencyDirectory);
        string marker = Path.Combine(nodeModules, DependencyMarker);
        var dependencyTree = new DirectoryInfo(nodeModules);
        if (dependencyTree.Exists && dependencyTree.LinkTarget is { } target)
        {
            if (OperatingSystem.IsWindows()) Directory.Delete(nodeModules);
            else File.Delete(nodeModules);
            action = ConductorMessages.Text("build.lock.action#linked", ("target", target));
        }
        else if (File.Exists(marker) && string.Equals(File.ReadAllText(marker).Trim(), hash, StringComparison.OrdinalIgnoreCase))
        {
            string? missing = InstallGap(Path.Combine(treePath, packageDir));
            if (missing is null)
            {
                return (new BuildLockHash(packageDir.TrimEnd('/', '\\') + "/package-lock.json", hash,
                    ConductorMessages.Text("build.lock.action#kept")), null);
            }
            action = ConductorMessages.Text("build.lock.action#repair", ("gap", missing));
        }
        DateTimeOffset started = DateTimeOffset.UtcNow;
        BuildGateRun run = await gate.RunStepAsync("deps:npm-ci", NpmCommand, ["ci"],
            Path.Combine(treePath, packageDir), commit, cancellationToken);
        var step = new BuildStepResult("deps:npm-ci " + packageDir, run,
            (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
        if (run.Green)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, hash);
        }
        return (new BuildLockHash(packageDir.TrimEnd('/', '\\') + "/package-lock.json", hash, action), step);
    }

    /// <summary>The first gap between the lockfile and the installed packages —
    /// an unreadable lockfile, a missing required top-level package, or a missing
    /// binaries directory — or null when there is none.</summary>
    public static string? InstallGap(string packageDirectory)
    {
        JsonDocument document;
        try
        {
            using var stream = File.OpenRead(Path.Combine(packageDirectory, "package-lock.json"));
            document = JsonDocument.Parse(stream);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return ConductorMessages.Text("build.lock.gap#lock.unread", ("type", exception.GetType().Name));
        }
        using (document)
        {
            JsonElement packages;
            if (!document.RootElement.TryGetProperty("packages", out packages) || packages.ValueKind != JsonValueKind.Object) return null;
            bool needsBinaries = false;
            foreach (JsonProperty property in packages.EnumerateObject())
            {
                if (!IsTopLevelPackage(property.Name)) continue;
                JsonElement value = property.Value;
                if (value.ValueKind != JsonValueKind.Object || IsTrue(property.Value, "optional") ||
                    IsTrue(property.Value, "devOptional")) continue;
                if (!Directory.Exists(Path.Combine(packageDirectory, property.Name)))
                    return ConductorMessages.Text("build.lock.gap#package.missing", ("package", property.Name));
                needsBinaries |= property.Value.TryGetProperty("bin", out value);
            }
            return needsBinaries && !Directory.Exists(Path.Combine(packageDirectory, DependencyDirectory, ".bin"))
                ? ConductorMessages.Text("build.lock.gap#bin.missing", ("directory", DependencyDirectory))
                : null;
        }
    }

    private static bool IsTopLevelPackage(string key)
        => key.StartsWith("node_modules/", StringComparison.Ordinal) &&
            !key.Contains("/node_modules/", StringComparison.Ordinal);

    private static bool IsTrue(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>Restores the .NET tool manifest into the candidate tree before
    /// launching a gate; the manifest's hash is reported with the step.</summary>
    public async Task<(BuildLockHash Lock, BuildStepResult? Step)> RestoreDotnetToolsAsync(
        DispatchBuildGate gate, string treePath, string commit, CancellationToken cancellationToken)
    {
        string manifest = Path.Combine(treePath, DotnetToolsManifest);
        if (!File.Exists(manifest)) return (new BuildLockHash(DotnetToolsManifest, null,
            ConductorMessages.Text("build.lock.action#manifest.missing")), null);
        string hash; using (var stream = File.OpenRead(manifest)) hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        DateTimeOffset started = DateTimeOffset.UtcNow;
        BuildGateRun run = await gate.RunStepAsync("deps:dotnet-tool-restore", "dotnet",
            ["tool", "restore"], treePath, commit, cancellationToken);
        var step = new BuildStepResult("deps:dotnet-tool-restore " + DotnetToolsManifest, run,
            (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
        return (new BuildLockHash(DotnetToolsManifest, hash, "dotnet tool restore"), step);
    }

    // --- Command resolution ---------------------------------------------------

    /// <summary>The npm executable: explicit configuration, else <c>npm</c>,
    /// or <c>npm.cmd</c> from PATH on Windows.</summary>
    public string NpmCommand
        => ResolveNpm(BuildSettings.NpmCommand, OperatingSystem.IsWindows(),
            Environment.GetEnvironmentVariable("PATH"), File.Exists);

    /// <summary>The npm command elected from explicit configuration, else the
    /// platform launcher name.</summary>
    public static string ResolveNpm(string? configured, bool isWindows, string? pathVariable,
        Func<string, bool> fileExists)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        if (!isWindows) return "npm";
        return PathCommandResolver.Find(WindowsNpm, pathVariable, fileExists) ?? WindowsNpm;
    }

    // --- The install boundary -------------------------------------------------

    /// <summary>The SHA-256 of <c>&lt;packageDir&gt;/package-lock.json</c>, or
    /// null when there is none to match against.</summary>
    public static string? LockHash(string packageDirectory)
    {
        string lockFile = Path.Combine(packageDirectory, "package-lock.json");
        if (!File.Exists(lockFile)) return null;
        using var stream = File.OpenRead(lockFile);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private async Task<bool> IsWorkTreeAsync(string path, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(path)) return false;
        ProcessResult top = await GitAsync(path, cancellationToken,
            "rev-parse", "--show-toplevel");
        string root = top.Stdout.Trim();
        return top.Success && root.Length > 0
            && string.Equals(RepoPaths.Full(root), RepoPaths.Full(path),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Detached and relative-linked: a bare path can realign to another clone's object store.</summary>
    private static string[] AddDetached(string treePath, string sha)
        => ["worktree", "add", "--relative-paths",
            "--detach", treePath, sha];

    /// <summary>A git command with the long-path configuration.</summary>
    private Task<ProcessResult> GitAsync(string workingDirectory, CancellationToken cancellationToken, params string[] args)
        => runner.RunAsync("git", [.. LongPathsConfig, .. args], workingDirectory,
            cancellationToken: cancellationToken);
}
