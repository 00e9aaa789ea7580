using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The `scope.head.*` operator codes reported when a scope's baseline cannot be resolved.
/// </summary>
public static class WorktreeScopeHeadCodes
{
    public const string DirectoryMissing = "scope.head.directory.missing";
    public const string ListFailed = "scope.head.list.failed";
    public const string ShowFailed = "scope.head.show.failed";
    public const string ReadFailed = "scope.head.read.failed";

    public static readonly IReadOnlyList<string> All =
    [
        DirectoryMissing, ListFailed, ShowFailed, ReadFailed
    ];
}

/// <summary>
/// One declared coherence path of an area. `Basis` names whether the row decomposes the body of the
/// area's work (`Steps`), is the single open remainder of an unstepped area (`Remainder`), or covers
/// the area as a whole; `Include`/`Exclude` are the decomposition boundaries a reviewer screens the
/// scope's run against, `Reason` carries the declared escape.
/// </summary>
public sealed record WorktreeWriteRegion(
    string Area,
    string Scope,
    WorktreeWriteRegionBasis Basis,
    IReadOnlyList<string> Include,
    IReadOnlyList<string> Exclude,
    string? Reason = null)
{
    /// <summary>Whether `path` lies within this scope's declared write area — under an included entry
    /// and not in the exclusion band. `path` is repo-rooted; an included entry covers it when the
    /// entry is a directory prefix or an exact file.</summary>
    public bool Covers(string path) =>
        Include.Any(i => RepoPaths.Covers(i, path)) && !Excludes(path);

    /// <summary>Whether `path` lies in this scope's declared exclusion band. `path` is repo-rooted,
    /// directory-only entries banding a file beneath them.</summary>
    public bool Excludes(string path) =>
        Exclude.Any(e => RepoPaths.Covers(e, path));

    /// <summary>The prose a `build.area.regions.slice` escalation carries for this row: its area, scope,
    /// basis, include roots, and — when the row has any — exclusions or the operator's stated
    /// reason.</summary>
    public string Describe()
    {
        var head = Messages.ConductorMessages.Text("build.area.region#part.head",
            ("area", Area), ("scope", Scope ?? "-"));
        var include = string.Join(", ", Include.Select(RepoPaths.Relative));
        return Basis switch
        {
            WorktreeWriteRegionBasis.Steps => Messages.ConductorMessages.Text(
                "build.area.region#steps",
                ("head", head), ("include", include)),
            WorktreeWriteRegionBasis.Remainder => Exclude.Count > 0
                ? Messages.ConductorMessages.Text("build.area.region#remainder.excluded",
                    ("head", head), ("include", include),
                    ("exclude", string.Join(", ", Exclude.Select(RepoPaths.Relative))))
                : Messages.ConductorMessages.Text("build.area.region#remainder",
                    ("head", head), ("include", include)),
            _ => Messages.ConductorMessages.Text("build.area.region#whole",
                ("head", head), ("include", include), ("reason", Reason)),
        };
    }
}

/// <summary>
/// One disjointness breach the declared regions committed as written. `Code` carries the operator
/// message coordinates, `Scope` is the offending scope's name, `Detail` the repo-rooted paths the
/// offending region claims outside its row.
/// </summary>
public sealed record WorktreeWriteRegionMismatch(
    string Code,
    string Scope,
    string Detail);

/// <summary>
/// The verdict on a plan's declared coherence paths: the regions named in plan order and the
/// operator-owned breaches of them.
/// </summary>
public sealed record WorktreeWriteRegionCheck(
    IReadOnlyList<WorktreeWriteRegion> Regions,
    IReadOnlyList<WorktreeWriteRegionMismatch> Mismatches);
