using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Local;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Bir tur icin calisan yurutme profili.
/// </summary>
public sealed record TurnExecutionProfile(
    string? Name,
    string? Model,
    string? Effort,
    string Source,
    string Catalog = "claude-code",
    string Surface = "mcp",
    string Slot = "primary",
    string? FallbackReason = null,
    bool HasFallback = false,
    long? LoadedContextTokens = null,
    string? LocalWindowSource = null,
    [property: JsonIgnore] LocalUnloadReport? LocalUnload = null,
    LocalTurnBudget? LocalBudget = null)
{
    /// <summary>Arac yerel mi.</summary>
    public bool IsLocal
        => string.Equals(Catalog, "local", StringComparison.Ordinal);

    /// <summary>Bu kayit yedek ajandan kurulduysa true.</summary>
    public bool IsFallback
        => string.Equals(Slot, "fallback", StringComparison.Ordinal);

    /// <summary>Yol kimligi metni.</summary>
    public string Describe()
        => $"'{Name}' {Slot} {Catalog}/{Model ?? "-"}{(Effort is null ? "" : " effort=" + Effort)} surface={Surface}";
}
