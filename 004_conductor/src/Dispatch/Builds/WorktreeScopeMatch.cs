namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>A record resolved in through-scope via <c>build_log/scope.json</c>.</summary>
public sealed record WorktreeScopeMatch(string App, string Scope, WorktreeScopeEntry Entry)
{
    /// <summary>Area-level scope string for records without a per-feature story split.</summary>
    public const string AreaScope = "";

    public string Key => App;
}
