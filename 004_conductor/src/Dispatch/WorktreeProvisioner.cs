using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Dispatch.Turns.Locks;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Provisions the git <b>worktrees</b> in which roles make their changes. A
/// worktree is a <i>separate checkout</i> of the same repository, on its own branch.
/// Idempotent: a worktree already on its branch is reused, one on another branch is
/// switched, and a missing one is added with <c>-B</c>.
/// The shared repository root is taken under <see cref="RepoRootLock"/>, so provisioning
/// and lane alignment cannot race each other's <c>git worktree add</c> /
/// <c>prune</c> there.
/// </summary>
public sealed partial class WorktreeProvisioner
{
    private IProcessRunner _processRunner;
    private IOptions<ConductorOptions> _options;
    private RepoRootLock _repoLock;
    private ConductorSettings? _settings;
    private readonly string selfRoot;
    private readonly TimeSpan fetchLimit;

    public WorktreeProvisioner(IProcessRunner processRunner,
        IOptions<ConductorOptions> options, RepoRootLock repoLock,
        string? conductorRoot = null, ConductorSettings? settings = null,
        TimeSpan? baseFetchTimeout = null)
    {
        _processRunner = processRunner;
        _options = options;
        _repoLock = repoLock;
        _settings = settings;
        // Where this service itself lives — the Conductor root. A worktree inside it is the
        // Conductor's own code: provisioning one there would let a build replace the very
        // assemblies serving it.
        selfRoot = Path.GetFullPath(conductorRoot ?? AppContext.BaseDirectory);
        fetchLimit = baseFetchTimeout ?? BaseFetchTimeout;
    }

    public const string IdentityEmailDomain = "prirotec.local";

    public const string LaneInventoryUnmeasuredCode = "lane.orphan.unmeasured";

    // The naming prefix of a lane worktree.
    private const string LanePrefix = "prepare-";

    public const string LaneTreeUnmeasuredCode = "lane.delete.tree.unmeasured";
    public const string LaneTreeRemoveFailedCode = "lane.delete.tree.failed";

    public const string ScopesUnreadableCode = "worktree.scopes.unreadable";

    public static string IdentityEmail(string role) => $"{role}@{IdentityEmailDomain}";

    // WorktreeInfo: src/Dispatch/WorktreeInfo.cs icindeki ust duzey kayit derlenir
#if SECOND_COPY
    public sealed record WorktreeInfo(string Path, string Branch,
        string? SkipReason, WorktreeIdentity? Identity, string ScopeCheck);
#endif

    /// <summary>
    /// The repository root holding <paramref name="repoPath"/>: the nearest directory at or
    /// above it that carries a <c>.git</c> entry, or the full path itself when none does.
    /// </summary>
    internal static string RepoRootOf(string repoPath)
    {
        var full = Path.GetFullPath(repoPath);
        for (var dir = new DirectoryInfo(full); dir != null; dir = dir.Parent)
        {
            var git = Path.Combine(dir.FullName, ".git");
            if (Directory.Exists(git) || File.Exists(git))
            {
                return dir.FullName;
            }
        }

        return full;
    }

    public Task<WorktreeInfo> ProvisionAsync(string repoPath, string path, string branch,
        string? app, string scope, string? role, CancellationToken cancellationToken = default,
        PhaseArea? area = null)
    {
        return _repoLock.RunAsync(RepoRootOf(repoPath),
            () => ProvisionCoreAsync(repoPath, path, branch, null, scope, area, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Reuses, switches or recreates the worktree at <paramref name="path"/> on
    /// <paramref name="branch"/>, then applies its sparse scope. A worktree that already
    /// exists must carry a relative pointer to its repository. A recreated worktree starts
    /// at <paramref name="baseSha"/> when one is given.
    /// </summary>
    private async Task<WorktreeInfo> ProvisionCoreAsync(string repoPath, string path, string branch,
        string? baseSha, string scope, PhaseArea? area, CancellationToken cancellationToken)
    {
        // A lane worktree on the conductor's own checkout would materialise its source
        // beside the assemblies this process loaded from, so a build in it would replace
        // the loaded assembly files.
        if (RepoPaths.Overlaps(path, selfRoot))
        {
            throw ConductorException.Rejected("worktree.path.conflict",
                ConductorMessages.Text("worktree.path.conflict",
                    ("path", path), ("selfRoot", selfRoot)),
                extensions: ErrorParams.Of(("path", path), ("selfRoot", selfRoot)));
        }

        var current = await CurrentBranchAsync(path, cancellationToken);

        // A pointer must be relative. Checked on every provision — a registered worktree
        // can still carry the absolute form an external mover left.
        if (current != null)
        {
            await RequireRelativePointerAsync(repoPath, path, cancellationToken);
        }

        string? skipReason;
        string scopeCheck;
        if (current == branch)
        {
            skipReason = await FastForwardToSourceAsync(path, repoPath, cancellationToken);
            scopeCheck = await ApplySparseAsync(path, scope, area, cancellationToken);
            return new WorktreeInfo(path, branch, skipReason, null, scopeCheck);
        }

        if (current != null)
        {
            // The worktree holds some other branch — switched to the configured one.
            skipReason = await SwitchBranchAsync(path, repoPath, branch, cancellationToken);
            scopeCheck = await ApplySparseAsync(path, scope, area, cancellationToken);
            return new WorktreeInfo(path, branch, skipReason, null, scopeCheck);
        }

        await CleanupWorktreeAsync(repoPath, path, cancellationToken);
        if (Directory.Exists(path))
        {
            try
            {
                Directory.Delete(path, recursive: true);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
            }
        }

        var addResult = await _processRunner.RunAsync("git",
            ["worktree", "add", "--relative-paths", path, "-B", branch, .. (baseSha is null ? [] : new[] { baseSha })],
            repoPath, null, cancellationToken: cancellationToken);
        if (!addResult.Success)
        {
            throw ConductorException.Instrument("worktree.add.failed",
                ConductorMessages.Text("worktree.add.failed",
                    ("exitCode", addResult.ExitCode), ("repo", repoPath), ("stderr", addResult.Stderr.Trim())),
                extensions: ErrorParams.Of(("exitCode", addResult.ExitCode), ("repo", repoPath), ("stderr", addResult.Stderr.Trim())));
        }

        scopeCheck = await ApplySparseAsync(path, scope, area, cancellationToken);
        return new WorktreeInfo(path, branch, null, null, scopeCheck);
    }

    private async Task RequireRelativePointerAsync(string repoPath, string path,
        CancellationToken cancellationToken)
    {
        var reason = await WorktreePointer.EnsureRelativeAsync(_processRunner, repoPath, path,
            gitConfig: [], cancellationToken);
        if (reason is null)
        {
            return;
        }

        throw ConductorException.Instrument("worktree.pointer.repair.failed",
            ConductorMessages.Text("worktree.pointer.repair.failed",
                ("worktree", path), ("detail", reason)),
            extensions: ErrorParams.Of(("worktree", path), ("detail", reason)));
    }

    public string RequireRoot()
    {
        var found = ConductorSettings.WorktreeRootOf(_settings, _options.Value);
        if (found == null)
        {
            throw ConductorException.Rejected("worktree.root.unconfigured",
                ConductorMessages.Text("worktree.root.unconfigured",
                    ("where", MachineSettingKeys.Home), ("key", "worktree.root")));
        }
        return found;
    }

    public async Task<string> PendingChangesAsync(string worktreePath, CancellationToken cancellationToken)
    {
        var result = await _processRunner.RunAsync("git",
            ["status", "--porcelain", "--untracked-files=no"], worktreePath,
            cancellationToken: cancellationToken);
        if (!result.Success)
        {
            throw ConductorException.Instrument("worktree.status.unreadable",
                ConductorMessages.Text("worktree.status.unreadable",
                    ("exitCode", result.ExitCode), ("worktree", worktreePath), ("stderr", result.Stderr.Trim())),
                extensions: ErrorParams.Of(("exitCode", result.ExitCode), ("worktree", worktreePath), ("stderr", result.Stderr.Trim())));
        }

        return result.Stdout.Trim();
    }

    /// <summary>
    /// The commit a worktree currently stands on, or <c>null</c> when the tree is unreadable.
    /// </summary>
    public async Task<string?> HeadAsync(string worktreePath, CancellationToken cancellationToken)
    {
        var result = await _processRunner.RunAsync("git",
            ["rev-parse", "HEAD"], worktreePath, cancellationToken: cancellationToken);
        var head = result.Stdout.Trim();
        return result.Success && head.Length > 0 ? head : null;
    }

    /// <summary>
    /// Removes a worktree and prunes the repository's stale worktree registrations.
    /// </summary>
    private async Task CleanupWorktreeAsync(string repoPath, string worktreePath, CancellationToken cancellationToken)
    {
        await _processRunner.RunAsync("git", ["worktree", "remove", "--force", worktreePath],
            repoPath, cancellationToken: cancellationToken);
        await _processRunner.RunAsync("git", ["worktree", "prune"],
            repoPath, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Pins <c>user.email</c> to <c>&lt;role&gt;@prirotec.local</c> and <c>user.name</c> to
    /// the role slug through git's <b>per-worktree</b> configuration layer
    /// (<c>extensions.worktreeConfig</c>), so attribution comes from the worktree
    /// rather than from wherever the operator's own configured identity happens to live.
    /// A key already set in the per-worktree layer is left alone rather than overwritten.
    /// </summary>
    private async Task<WorktreeIdentity> EnsureIdentityAsync(string worktreePath, string? role,
        CancellationToken cancellationToken)
    {
        var slug = (role ?? string.Empty).Trim();
        if (slug.Length == 0)
        {
            return new WorktreeIdentity(null, null, [], ConductorMessages.Text("worktree.identity.skipped#no.role"));
        }

        var mode = await _processRunner.RunAsync("git",
            ["config", "--type=bool", "--get", "extensions.worktreeConfig"],
            worktreePath, cancellationToken: cancellationToken);
        if (!mode.Success || !string.Equals(mode.Stdout.Trim(), "true", StringComparison.Ordinal))
        {
            return new WorktreeIdentity(null, null, [],
                ConductorMessages.Text("worktree.identity.skipped#extension.off"));
        }

        // Exit 1 with empty stdout is "key not set"; any other failure means the layer
        // cannot be read.
        var listing = await _processRunner.RunAsync("git",
            ["config", "--worktree", "--get-regexp", @"^user\.(name|email)$"],
            worktreePath, cancellationToken: cancellationToken);
        if (listing.ExitCode is not (0 or 1))
        {
            return new WorktreeIdentity(null, null, [],
                ConductorMessages.Text("worktree.identity.skipped#unreadable",
                    ("exitCode", listing.ExitCode), ("stderr", listing.Stderr.Trim())));
        }

        // Last value wins, as git's own `--get` does — a key written twice in one layer
        // resolves to its final line.
        var effective = ParseConfigPairs(listing.Stdout);

        var desired = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["user.name"] = slug,
            ["user.email"] = IdentityEmail(slug)
        };

        var written = new List<string>();
        foreach (var key in IdentityKeys)
        {
            if (effective.ContainsKey(key))
            {
                continue;
            }

            var set = await _processRunner.RunAsync("git", ["config", "--worktree", key, desired[key]],
                worktreePath, cancellationToken: cancellationToken);
            if (!set.Success)
            {
                return new WorktreeIdentity(
                    effective.GetValueOrDefault("user.name"), effective.GetValueOrDefault("user.email"),
                    written, ConductorMessages.Text("worktree.identity.skipped#write.failed",
                        ("key", key), ("exitCode", set.ExitCode), ("stderr", set.Stderr.Trim())));
            }

            effective[key] = desired[key];
            written.Add(key);
        }

        return new WorktreeIdentity(effective["user.name"], effective["user.email"], written, null);
    }

    /// <summary>
    /// Splits <c>git config --get-regexp</c> output — one <c>key value</c> pair per line —
    /// into a map, last value per key winning as <c>git config --get</c> does.
    /// </summary>
    private static Dictionary<string, string> ParseConfigPairs(string stdout)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in stdout.Split('\n'))
        {
            var entry = line.Trim();
            var split = entry.IndexOf(' ');
            if (split > 0)
            {
                values[entry[..split]] = entry[(split + 1)..];
            }
        }

        return values;
    }

    /// <summary>
    /// Aligns a lane worktree with its base, under the repository root's lock.
    /// </summary>
    public Task<LaneBaseResult> AlignLaneBaseAsync(string worktreePath, string repoPath,
        LaneBaseRequest request, CancellationToken cancellationToken)
    {
        return _repoLock.RunAsync(RepoRootOf(repoPath),
            () => AlignLaneBaseCoreAsync(worktreePath, repoPath, request, cancellationToken),
            cancellationToken);
    }

    private async Task<LaneBaseResult> AlignLaneBaseCoreAsync(string worktreePath, string repoPath,
        LaneBaseRequest request, CancellationToken ct)
    {
        var git = Path.Combine(worktreePath, ".git");
        if (!File.Exists(git) && !Directory.Exists(git))
        {
            return LaneBaseResult.None;
        }
        var origin = await MeasureBaseBehindOriginAsync(repoPath, ct);
        var seated = await SeatLaneAsync(worktreePath, repoPath, request, ct);

        // The origin count describes the branch this lane is based on, so its lines read first.
        return new LaneBaseResult(
            [.. origin.Lines, .. seated.Lines],
            [.. origin.Warnings, .. seated.Warnings]);
    }

    private async Task<IReadOnlyList<LaneCommit>?> LogAsync(string worktreePath,
        IReadOnlyList<string> range, CancellationToken ct)
    {
        var args = new List<string> { "log", "--topo-order", "--format=%H%x1f%P%x1f%s" };
        args.AddRange(range);
        var result = await _processRunner.RunAsync("git", args.ToArray(), worktreePath,
            cancellationToken: ct);
        return result.Success ? LaneCommit.ParseLog(result.Stdout) : null;
    }

    private static LaneBaseResult Unmeasured(string reason, IReadOnlyList<string>? warnings = null)
    {
        var all = new List<string>(warnings ?? []);
        all.Add(ConductorMessages.Text("turn.warning.lane.base.unmeasured", ("reason", reason)));
        return new LaneBaseResult([], all);
    }

    private static string Short(string sha) => sha.Length <= 10 ? sha : sha[..10];
}
