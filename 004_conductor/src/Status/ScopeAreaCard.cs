namespace PriroTec.Conductor.Status;

public sealed record ScopeAreaCard(
    /// <summary>"<app>/<module>"; "_common" for the shared top module.</summary>
    string Key,
    string App,
    /// <summary>"_common" for the shared top module.</summary>
    string Module,
    bool IsCommon,
    IReadOnlyList<string> Scopes,
    bool? InRegistry,
    IReadOnlyList<string> Cone,
    /// <summary>Cone plus every file it transitively imports (what feeds a run).</summary>
    IReadOnlyList<string> Closure,
    IReadOnlyList<ScopeAreaSharedPath> SharedPaths,
    IReadOnlyList<ScopeRecordStep> Steps,
    string? StepsUnmeasured,
    /// <summary>Codes seen entering this area (registry edges), with allocation.</summary>
    IReadOnlyList<ScopeAreaRoute> Incoming)
{
    public IReadOnlyList<ScopeRecordLane> Lanes { get; init; } = Array.Empty<ScopeRecordLane>();

    /// <summary>The card's human title (the topology file's <c>about</c>
    /// overview heading). Only the Conductor's native topology emits it; a
    /// loose topology file (PAT's node_modules probe) carries none.</summary>
    public string? Label { get; init; }

    /// <summary>The area's one-line <c>about</c> (generated from the
    /// classification, refined by a human). Only the Conductor's native
    /// topology emits it.</summary>
    public string? About { get; init; }

    /// <summary>Area keys that import this area's files — "what else breaks
    /// if this changes". Only the Conductor's native topology emits it.</summary>
    public IReadOnlyList<string> UsedBy { get; init; } = Array.Empty<string>();

    /// <summary>Probe-level diagnostic code when StepsUnmeasured != null (e.g. "pat-no-env").</summary>
    public string? StepsUnmeasuredCode { get; init; }

    /// <summary>Structured parameters for the code above, for interpolation client-side.</summary>
    public IReadOnlyDictionary<string, object>? StepsUnmeasuredParams { get; init; }
}

/// A scope whose cone reaches one file of this area; <c>Path</c> is that
/// file's repo-relative bare path. Hosts render a stand-in for the real
/// folder so a scope cone never points at a file its host can't show.
public sealed record ScopeAreaSharedPath(string Path, IReadOnlyList<string> With);

/// One incoming credential entry: who calls in, on what scope, to this area.
public sealed record ScopeAreaRoute(string App, string Scope, string Target);

/// The shared-scope card: the top module's scopes (✴) and who reaches them.
/// Only the C# topology emits it; a loose topology file (PAT's node_modules
/// probe) has no Conductor top module to declare one.
public sealed record ScopeAreaCommon(string Scope, IReadOnlyList<string> Areas);
