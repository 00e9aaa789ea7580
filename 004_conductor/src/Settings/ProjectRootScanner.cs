using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Settings;

public sealed record ScannedCheckout(
    string Path,
    bool Added,
    IReadOnlyList<string> Apps,
    bool ScopesFile,
    string? AppsFailure)
{
    public string? AppsFailureCode { get; init; }

    public IReadOnlyDictionary<string, object?>? AppsFailureParams { get; init; }
}

public sealed record ProjectRootScan(
    string Project,
    string Root,
    ProjectRootKind Kind,
    IReadOnlyList<ScannedCheckout> Checkouts,
    IReadOnlyList<string> Missing,
    IReadOnlyList<ExcludedRepo> Excluded);

/// <summary>The project root is the one enrollment place (ADR-036): it reads the
/// root's git entries and enrolls the repositories itself — a folder root fans
/// out to its invisible sibling repos, a repository root enrolls alone — records
/// each repository's declared apps, and proposes the missing checkouts, which
/// are only ever enrolled through the settings command (ADR-028). Worktrees
/// never count as source repositories (ADR-020/ADR-036).</summary>
public sealed class ProjectRootScanner
{
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private IProjectRootStore roots;
    private IProjectCheckoutStore checkouts;
    private AppCheckoutResolver resolver;
    private ConductorSettings settings;

    public ProjectRootScanner(
        IProjectRootStore roots,
        IProjectCheckoutStore checkouts,
        AppCheckoutResolver resolver,
        ConductorSettings settings)
    {
        this.roots = roots;
        this.checkouts = checkouts;
        this.resolver = resolver;
        this.settings = settings;
    }

    public Task<ProjectRootScan> SetAsync(string project, string path, CancellationToken ct)
    {
        var normalizedProject = Required(project);
        var raw = (path ?? string.Empty).Trim();
        if (raw.Length == 0 || !Path.IsPathFullyQualified(raw))
            throw ConductorException.Rejected(
                "project.root.not.absolute",
                $"'{path}' mutlak bir dizin yolu degil.");

        var normalized = RepoRootNormalizer.Normalize(raw);
        // Discovered before the root is recorded, so a root that turns out to
        // be a worktree or inside the worktree root leaves nothing behind.
        var discovery = Discover(normalized, settings.WorktreeRoot());

        roots.Set(normalizedProject, normalized);
        return RecordAsync(normalizedProject, normalized, discovery, ct);
    }

    public Task<ProjectRootScan> RefreshAsync(string project, CancellationToken ct)
    {
        var normalizedProject = Required(project);
        var stored = roots.Find(normalizedProject)
            ?? throw ConductorException.NotFound(
                "project.root.not.registered",
                $"'{normalizedProject}' projesinin kok dizini kayitli degil.");
        // Re-discovered against the current tree, so an app change made there
        // shows up as a drift on the next project load.
        var discovery = Discover(stored.Path, settings.WorktreeRoot());
        return RecordAsync(normalizedProject, stored.Path, discovery, ct);
    }

    /// <summary>The item form of the injectable validation failures, so
    /// settings and the project load classify the same registered entry the
    /// same way.</summary>
    internal static ConductorException Unreadable(string root, Exception ex) =>
        ConductorException.Instrument(
            "project.root.unreadable",
            ConductorMessages.Text(
                "settings.project.root.unreadable",
                ("root", root),
                ("error", ex.Message)),
            null,
            ErrorParams.Of(
                ("root", root),
                ("error", ex.Message)));

    /// <summary>Classifies the root's git entries. A folder root fans out to
    /// its visible, non-worktree child repositories — the only place the
    /// invisible repos are found (ADR-036); worktree entries — inside the
    /// worktree root or wherever a scheduler run put them — go to the excluded
    /// remainder by name, never to the missing enrollment suggestions.</summary>
    public static ProjectRootDiscovery Discover(string root, string? worktreeRoot)
    {
        if (!Directory.Exists(root))
            throw ConductorException.Rejected(
                "project.root.not.found",
                ConductorMessages.Text("settings.project.root.not.found", ("root", root)));
        if (worktreeRoot is not null && IsUnder(root, worktreeRoot))
            throw ConductorException.Rejected(
                "project.root.in.worktree.root",
                ConductorMessages.Text(
                    "settings.project.root.in.worktree.root",
                    ("root", root),
                    ("worktreeRoot", worktreeRoot)),
                null,
                ErrorParams.Of(("root", root), ("worktreeRoot", worktreeRoot)));

        switch (GitEntry(root))
        {
            case GitKind.Repo:
                return new ProjectRootDiscovery(
                    ProjectRootKind.Repo,
                    new[] { root },
                    Array.Empty<ExcludedRepo>());
            case GitKind.Worktree:
                throw ConductorException.Rejected(
                    "project.root.is.worktree",
                    ConductorMessages.Text("settings.project.root.is.worktree", ("root", root)));
        }

        List<string> all;
        try
        {
            all = Directory.EnumerateDirectories(root)
                .Select(RepoRootNormalizer.Normalize)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Unreadable(root, ex);
        }

        var repos = new List<string>();
        var excluded = new List<ExcludedRepo>();
        foreach (var directory in all)
        {
            switch (GitEntry(directory))
            {
                case GitKind.None:
                    break;
                case var _ when worktreeRoot is not null && IsUnder(directory, worktreeRoot):
                    excluded.Add(new ExcludedRepo(
                        directory,
                        ConductorMessages.Text("settings.project.root.excluded#worktree.root"))
                    {
                        ReasonCode = "project.root.excluded.worktree.root",
                    });
                    break;
                case GitKind.Worktree:
                    excluded.Add(new ExcludedRepo(
                        directory,
                        ConductorMessages.Text("settings.project.root.excluded#git.worktree"))
                    {
                        ReasonCode = "project.root.excluded.git.worktree",
                    });
                    break;
                default:
                    repos.Add(directory);
                    break;
            }
        }

        return new ProjectRootDiscovery(ProjectRootKind.Folder, repos, excluded);
    }

    private async Task<ProjectRootScan> RecordAsync(
        string project,
        string root,
        ProjectRootDiscovery discovery,
        CancellationToken ct)
    {
        var scanned = new List<ScannedCheckout>();
        foreach (var repo in discovery.Repos)
        {
            // Additive (ADR-036): an already-enrolled source or tracking
            // checkout keeps its stored kind and role across the reload.
            var added = checkouts.Add(project, repo);
            var apps = await resolver.ReadAppsAsync(repo, ct);
            scanned.Add(new ScannedCheckout(repo, added, apps.Apps.OrderBy(a => a, StringComparer.Ordinal).ToList(), apps.ManifestFound, apps.Failure)
            {
                AppsFailureCode = apps.FailureText?.Code,
                AppsFailureParams = apps.FailureText?.Params,
            });
        }

        var found = discovery.Repos.ToHashSet(StringComparer.FromComparison(PathComparison));
        var missing = checkouts.ListFor(project).Select(c => c.Path)
            .Where(c => IsUnder(c, root) && !found.Contains(c))
            .ToList();
        return new ProjectRootScan(
            project,
            root,
            discovery.Kind,
            scanned,
            missing,
            discovery.Excluded);
    }

    /// <summary>The root's own entry counts wherever it is (a repo enrolled on
    /// its own path keeps working — ADR-036 hardens against new damage, it does
    /// not exile); the scan of a folder's children is what worktrees are kept
    /// out of, by the sanctioned worktree root first and the transient tree as
    /// the fallback.</summary>
    private static GitKind GitEntry(string dir)
    {
        var git = Path.Combine(dir, ".git");
        if (Directory.Exists(git))
            return GitKind.Repo;
        if (File.Exists(git))
            return GitKind.Worktree;
        return GitKind.None;
    }

    private enum GitKind
    {
        None,
        Repo,
        Worktree,
    }

    private static bool IsUnder(string path, string parent)
    {
        string WithSeparator(string value)
        {
            var normalized = RepoRootNormalizer.Normalize(value);
            return Path.EndsInDirectorySeparator(normalized)
                ? normalized
                : normalized + Path.DirectorySeparatorChar;
        }
        return WithSeparator(path).StartsWith(WithSeparator(parent), PathComparison);
    }

    private static string Required(string project) =>
        string.IsNullOrWhiteSpace(project)
            ? throw ConductorException.Rejected("project.root.project.required", "proje zorunlu.")
            : project.Trim();
}
