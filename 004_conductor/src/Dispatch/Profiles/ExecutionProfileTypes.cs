using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// HTTP body shape for one profile route in an <c>execution-profile/v1</c> snapshot.
/// <c>Extra</c> captures the other top-level profile keys (custom tags like <c>compact</c>);
/// keys listed in <c>LegacyNames</c> are restricted and reported by <see cref="LegacyFields"/>.
/// </summary>
public sealed record ExecutionProfileBody(
    ModelSpecBody Primary,
    ModelSpecBody? Fallback = null)
{
    /// <summary>Top-level keys not bound to <see cref="Primary"/> or <see cref="Fallback"/>.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>Returns the keys in <see cref="Extra"/> that match a restricted legacy field.</summary>
    public IReadOnlyList<string> LegacyFields()
    {
        if (Extra is null)
        {
            return new List<string>();
        }

        return Extra.Keys
            .Where(k => LegacyNames.Contains(k, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    private static readonly string[] LegacyNames = ["catalog", "modelId", "model_id", "effort", "surface"];
}

/// <summary>One model identity (catalog + model id + optional effort + declared surfaces).</summary>
public sealed record ModelSpecBody(
    string Catalog,
    string ModelId,
    string? Effort = null,
    IReadOnlyList<string>? Surfaces = null)
{
    /// <summary>Free-form extra fields per the v1 model schema (e.g. <c>launchmode</c>).</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>True when the body carries a bare <c>surface</c> key (legacy field — refused at API).</summary>
    [JsonIgnore]
    public bool HasLegacySurface =>
        Extra is not null && Extra.Keys.Any(k => string.Equals(k, "surface", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// HTTP body shape for one ordered <c>message_pairs[]</c> rule: the target profile,
/// optional match keys and an optional <see cref="Order"/>.
/// </summary>
public sealed record ExecutionProfileRuleBody(
    int? Order,
    string Profile,
    string? Intent = null,
    string? WorkType = null,
    string? Scope = null,
    string? Stack = null);

/// <summary>
/// HTTP body shape for one <c>phase_profiles[]</c> explicit override, pinning a profile
/// to one phase of a project task.
/// </summary>
public sealed record PhaseProfileOverrideBody(
    string Project,
    int TaskNumber,
    int PhaseNumber,
    string Profile);

/// <summary>HTTP body shape for the snapshot's <c>default_execution_profile</c>.</summary>
public sealed record ExecutionProfileDefaultBody(string Profile);

/// <summary>
/// HTTP body shape for the read-only preview endpoint.
/// </summary>
public sealed record ExecutionProfilePreviewBody(
    string TaskRef,
    int PhaseNumber,
    string Intent,
    string Lane);
