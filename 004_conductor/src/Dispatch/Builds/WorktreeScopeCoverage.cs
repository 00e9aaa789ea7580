/*
 * Immutable records that only carry data: overall coverage with grouped project counts and test
 * projects, paths outside the scope with an optional gate or surface, ungated or unowned prefixes,
 * and the projects each build step claims.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record WorktreeScopeCoverage(
    IReadOnlyList<WorktreeScopeCoverageGroup> Groups,
    int Projects,
    int IncompleteGraphs,
    IReadOnlyList<string> TestProjects);

public sealed record AlwaysLoadedSurface(string Prefix, string Surface);

public sealed record WorktreeScopeUngatedPath(string Prefix, string Gate);

public sealed record WorktreeScopeOutsidePath(
    string Path,
    bool IsDirectory,
    int Files,
    string? Gate,
    string? Surface)
{
    /// <summary>
    /// Either a gate or a surface alone makes the path declared; it is undeclared only when both
    /// are null.
    /// </summary>
    public bool IsDeclared => Gate is not null || Surface is not null;
}

public sealed record WorktreeScopeUnownedDeclaration(
    string Prefix,
    string Gate,
    bool Materialize,
    bool IsDirectory);

public sealed record WorktreeScopeCoverageGroup(string Path, int Projects);

public sealed record WorktreeScopeStepCoverage(
    BuildStepSpec Step,
    BuildStepClaim Claim,
    IReadOnlyList<string> Projects);
