using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// A resolved touch attributed to one scope and the build steps that
/// prove it: <c>sln(tasks)</c> proves <c>Tasks/**</c>, not
/// <c>Worktrees/tasks-cli/**</c>, which shares its stem but no path. The full
/// plan always — a configured scope's steps before its build-target
/// convention; steps are what an increment proves and what a clone
/// materializes, <see cref="WorktreeScopeMatch.Checkouts"/> —
/// <see cref="IsWhole"/> exactly when nothing has narrowed.
/// </summary>
public sealed record WorktreeScopeOwner(
    WorktreeScopeMatch Record,
    IReadOnlyList<BuildStepSpec> Steps,
    IReadOnlyList<string> Gaps,
    IReadOnlyList<string> SurfacePaths)
{
    public string App => Record.App;
    public string Scope => Record.Scope;
    public string Key => Record.Key;

    /// <summary>True exactly when nothing narrowed: steps span the whole declared plan.</summary>
    public bool IsWhole => Steps.Count == Record.Entry.Plan!.Steps.Count;
}

/// <summary>
/// The ownership join's result: each touched path owned by its tightest
/// configured scope, the resolved build steps that prove it,
/// or left unowned — never faked against a coarser scope or the
/// whole-repo plan. <see cref="Declared"/> adds the blast radius's second tier:
/// checkout materializations, build inputs, and each file
/// owner's versioned gate — again exactly owner-limited, so a gate change in
/// one app never declares another.
/// </summary>
public sealed record WorktreeScopeOwnership(
    IReadOnlyList<WorktreeScopeOwner> Owners,
    IReadOnlyList<string> Unowned,
    IReadOnlyList<WorktreeScopeDeclaredPath> Declared);

/// <summary>
/// One declared line: the authored path, its owner limit — the
/// owning prefix, a directory with a trailing <c>/</c> or a file exactly —
/// the gate the owner's scope keys versioning on, and an optional area.
/// </summary>
public sealed record WorktreeScopeDeclaredPath(
    string Path,
    string Prefix,
    string Gate,
    string? Area = null)
{
    public bool IsFileKey => Path.Equals(Prefix, StringComparison.OrdinalIgnoreCase);
}
