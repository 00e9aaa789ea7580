using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Turns a scope into its predicted <see cref="WorktreeWriteRegion"/>, and checks
/// the syntax against the graph's step kinds.
/// </summary>
public static class WorktreeWriteRegions
{
    /// <summary>The step kinds a fixed step scope covers.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<BuildStepKind>> StepScopes =
        new Dictionary<string, IReadOnlySet<BuildStepKind>>(StringComparer.OrdinalIgnoreCase)
        {
            ["backend"] = new HashSet<BuildStepKind>
                { BuildStepKind.DotnetBuild, BuildStepKind.DotnetTest, BuildStepKind.EfPendingModelChanges },
            ["frontend"] = new HashSet<BuildStepKind> { BuildStepKind.NpmScript }
        };

    /// <summary>Predict one scope's region inside its cone.</summary>
    public static WorktreeWriteRegion Of(WorktreeScopeMatch area, string scope, IBuildTreeView tree)
    {
        var cone = area.Entry.Cone.Select(RepoPaths.Relative).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (cone.Count == 0)
            return null;

        var key = area.Key;
        var value = string.IsNullOrWhiteSpace(scope) ? null : scope.Trim();
        // No scope — with nothing narrowing it, writes may land anywhere in the cone.
        if (value == null)
            return Whole(key, null, cone, ConductorMessages.Text("build.area.region.reason#scope.none"));

        var steps = area.Entry.Plan?.Steps ?? [];
        var claims = new Dictionary<string, BuildStepClaim>(StringComparer.OrdinalIgnoreCase);
        var owned = steps.Select(step => (step, found: Owned(step, cone, tree, claims))).ToList();
        var kinded = StepScopes.TryGetValue(value, out var kinds) ? kinds : null;
        var inScope = kinded == null ? [] : owned.Where(o => kinds.Contains(o.step.Kind)).ToList();

        // A scope with no step of its kinds owns the cone minus what the steps already own.
        if (inScope.Count == 0)
            return new WorktreeWriteRegion(key, value, WorktreeWriteRegionBasis.Remainder,
                cone, Distinct(owned.SelectMany(o => o.found.roots)), null);

        var gaps = inScope.SelectMany(o => o.found.gaps.Select(g => $"{o.step.Path}: {g}"))
            .Distinct(StringComparer.Ordinal).ToList();
        // One unmodelled input protects everything: shrinking to the modelled inputs would be
        // exactly the silent under-protection the explicit scope exists to refuse.
        if (gaps.Count > 0)
            return Whole(key, value, cone,
                ConductorMessages.Text("build.area.region.reason#graph.gaps", ("gaps", string.Join("; ", gaps))));
        var inputs = Distinct(inScope.SelectMany(o => o.found.roots));
        return inputs.Count > 0
            ? new WorktreeWriteRegion(key, value, WorktreeWriteRegionBasis.Steps, inputs, [], null)
            : Whole(key, value, cone, ConductorMessages.Text("build.area.region.reason#root.empty"));
    }

    /// <summary>A scope's own kinds, for the messages.</summary>
    private static string KindsOf(string stepScope) => string.Join("/",
        BuildPlan.KindNames.Where(k => StepScopes[stepScope].Contains(k.Value)).Select(k => k.Key));

    /// <summary>Every active panel's region, or the reasons syntax and graph disagree.</summary>
    public static WorktreeWriteRegionCheck Check(WorktreeScopeMatch area, IEnumerable<string> panelScopes,
        IBuildTreeView tree)
    {
        var scopes = panelScopes.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var regions = new List<WorktreeWriteRegion>();
        foreach (var scope in scopes)
        {
            var region = Of(area, scope, tree);
            if (region == null)
                return null;
            regions.Add(region);
        }
        var steps = area.Entry.Plan?.Steps ?? [];
        var mismatches = new List<WorktreeWriteRegionMismatch>();
        foreach (var region in regions)
        {
            if (region.Basis == WorktreeWriteRegionBasis.WholeRoot)
                mismatches.Add(new WorktreeWriteRegionMismatch("area.region.scope.underived", region.Scope,
                    ConductorMessages.Text("build.area.region.scope.underived",
                        ("scope", region.Scope), ("reason", region.Reason))));
            else if (region.Basis == WorktreeWriteRegionBasis.Remainder && StepScopes.ContainsKey(region.Scope))
                mismatches.Add(new WorktreeWriteRegionMismatch("area.region.scope.stepless", region.Scope,
                    ConductorMessages.Text("build.area.region.scope.stepless",
                        ("scope", region.Scope), ("kinds", KindsOf(region.Scope)))));
        }
        // And the inverse: a step scope that no panel names while the plan holds steps of its kinds.
        foreach (var (scope, kinds) in StepScopes.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (scopes.Contains(scope, StringComparer.OrdinalIgnoreCase))
                continue;
            var owning = steps.Where(s => kinds.Contains(s.Kind)).Select(s => s.Path)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (owning.Count > 0)
                mismatches.Add(new WorktreeWriteRegionMismatch("area.region.step.scope-missing", scope,
                    ConductorMessages.Text("build.area.region.step.scope.missing",
                        ("kinds", KindsOf(scope)), ("steps", string.Join(", ", owning)), ("scope", scope))));
        }
        return new WorktreeWriteRegionCheck(regions, mismatches);
    }

    /// <summary>The whole cone, with the reason it could not be narrowed.</summary>
    private static WorktreeWriteRegion Whole(string key, string scope, IReadOnlyList<string> cone, string reason)
        => new(key, scope, WorktreeWriteRegionBasis.WholeRoot, cone, [], reason);

    /// <summary>One step's roots and gaps, inside the cone. dotnet build and test share one claim per path.</summary>
    private static (IReadOnlyList<string> roots, IReadOnlyList<string> gaps) Owned(BuildStepSpec step,
        IReadOnlyList<string> cone, IBuildTreeView tree, Dictionary<string, BuildStepClaim> claims)
    {
        if (step.Kind == BuildStepKind.NpmScript)
            return (Inside(cone, [RepoPaths.Relative(step.Path)]), []);
        var key = $"{(step.Kind is BuildStepKind.DotnetBuild or BuildStepKind.DotnetTest ? "dotnet" : step.Kind)}:{step.Path}";
        if (!claims.TryGetValue(key, out var claim))
            claims[key] = claim = BuildStepGraph.Claim(step, tree);
        return (Inside(cone, claim.Roots), claim.Gaps);
    }

    /// <summary>The paths, relativized, that lie inside the cone.</summary>
    private static List<string> Inside(IReadOnlyList<string> cone, IEnumerable<string> paths)
        => paths.Select(RepoPaths.Relative)
            .Where(p => p.Length > 0 && cone.Any(c => RepoPaths.Covers(c, p))).ToList();

    /// <summary>The paths without duplicates and without those another path already covers.</summary>
    private static List<string> Distinct(IEnumerable<string> paths)
    {
        var all = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return all.Where(p => !all.Any(o => !o.Equals(p, StringComparison.OrdinalIgnoreCase)
                                            && RepoPaths.Covers(o, p))).ToList();
    }
}
