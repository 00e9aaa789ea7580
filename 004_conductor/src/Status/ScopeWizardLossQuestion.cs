using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Status;

/// <summary>
/// A question about a scope that would be lost, with the options the user
/// may answer it with.
/// </summary>
public sealed record ScopeWizardLossQuestion(
    string App,
    string Scope,
    string Before,
    string Source,
    string Cause,
    IReadOnlyList<string> Options,
    bool Dropped,
    ScopeText Reason,
    // Additive and optional, so a feed that predates these fields still reads.
    int? OpenPhases = null,
    ScopeText? OpenPhasesUnmeasured = null,
    IReadOnlyList<string>? OpenTaskRefs = null)
{
    /// <summary>
    /// The scope value that marks a name loss rather than the loss of one scope.
    /// </summary>
    public const string AnyScope = "*";

    public const string MapName = "map-name";

    [JsonIgnore]
    public bool IsNameLoss => Scope == AnyScope;
}

/// <summary>
/// The options a loss question offers, in one place so the ask, the
/// apply step and the audit cannot disagree about what a saved answer means.
/// </summary>
public static class ScopeWizardLossOptions
{
    public const string Carrier = "baska-tasiyici";

    public const string Drop = "birak";

    /// <summary>Both options: move to another carrier or drop.</summary>
    public static readonly IReadOnlyList<string> All = [Carrier, Drop];

    /// <summary>Name loss offers only dropping.</summary>
    public static readonly IReadOnlyList<string> DropOnly = [Drop];
}

/// <summary>
/// The drop answer the server writes back.
/// </summary>
public sealed record ScopeWizardDropChoice(string App, string? Scope);
