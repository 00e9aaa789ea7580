using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One configured scope, indexed by the app's resolved overlay and gate areas.
/// <see cref="Closure"/> is the sibling set run-tests cannot label on its own;
/// in <see cref="WorktreeScopeOwnership.Owners"/> it is attributed to its
/// tightest owner only, and in <see cref="WorktreeScopeOwnership.Unowned"/>
/// left unowned rather than faked. <see cref="Steps"/> is the configured
/// build recipe: empty until the planner has merged the overlay recipe
/// plane, so <see cref="Plan"/> falls back to the root convention.
/// </summary>
public sealed record WorktreeScopeEntry(
    IReadOnlyList<string> Cone,
    string? BuildTarget,
    IReadOnlyList<string> Closure,
    IReadOnlyList<BuildStepSpec>? Steps = null,
    IReadOnlyList<string>? Shared = null,
    IReadOnlyList<WorktreeScopeUngatedPath>? Ungated = null)
{
    /// <summary>The most specific <see cref="Ungated"/> comparison tier covering <paramref name="path"/>.</summary>
    public WorktreeScopeUngatedPath? UngatedOf(string path) =>
        (Ungated ?? [])
            .Where(u => RepoPaths.Covers(u.Prefix, path))
            .MaxBy(u => u.Prefix.Length);

    /// <summary>
    /// The build this scope owns. Configured steps — the
    /// merged overlay recipe plane once <c>AgentToolsScopePlanner</c> has folded
    /// its recipe in; empty against the whole-repo manifest — else the
    /// <see cref="BuildTarget"/> root convention. Neither means no declared
    /// build: the scope is configured but has nothing to own.
    /// </summary>
    public BuildPlan? Plan =>
        Steps is { Count: > 0 } configured ? new BuildPlan(configured) :
        BuildTarget is { } target ? BuildPlan.FromTarget(target) : null;

    /// <summary>Every checkout path a clone needs — <see cref="Cone"/> and
    /// the <see cref="Closure"/> — distinct, cone first, with <see cref="Shared"/>
    /// inputs merged in once.</summary>
    public IReadOnlyList<string> Materialized
    {
        get
        {
            var paths = new List<string>(Cone);
            paths.AddRange(Closure.Where(c => !Cone.Contains(c, StringComparer.OrdinalIgnoreCase)));
            if (paths.Count is 0) return paths;
            foreach (var shared in Shared ?? [])
                if (!paths.Contains(shared, StringComparer.OrdinalIgnoreCase)) paths.Add(shared);
            return paths;
        }
    }

    /// <summary>
    /// Every repository prefix this scope builds FROM: the
    /// configured steps' roots plus the <see cref="Closure"/> — the paths
    /// restore consumes before its own graph — else <see cref="Cone"/> plus the
    /// closure. A graph file's owning root is its directory (its siblings
    /// restore behind it), as in <see cref="WorktreeScopeOwner.Steps"/>. What a
    /// stray file is tested against. <see cref="Cone"/> alone could not own the
    /// graphs: <c>nuget.config</c> restores behind <c>packages.lock.json</c>'s
    /// <c>dotnet restore</c>, not behind the command that names it.
    /// </summary>
    public IReadOnlyList<string> Owned
    {
        get
        {
            if (Plan is not { } plan) return [];
            if (Cone.Count <= 0)
                return plan.Steps.Select(StepRoot).Concat(Closure).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var owned = new List<string>(Cone);
            owned.AddRange(plan.Steps.Where(s => s.Kind != BuildStepKind.NpmScript).Select(s => s.Path));
            owned.AddRange(Closure);
            return owned;
        }
    }

    private static string StepRoot(BuildStepSpec step)
    {
        if (step.Kind is BuildStepKind.NpmScript || !BuildStepGraph.IsGraphFile(step.Path)) return step.Path;
        var slash = step.Path.Replace('\\', '/').LastIndexOf('/');
        return slash <= 0 ? step.Path : step.Path[..slash];
    }
}
