/*
 * Immutable record holding required Model and Kind strings plus optional settings.
 */
namespace PriroTec.Conductor.Probes;
/// <summary>
/// Optional members default to null, so callers can leave any unset.
/// </summary>
public sealed record CreateScreenRunBody(
    string Model,
    string Kind,
    string? BaseUrl = null,
    bool? Execute = null,
    long? SearchTop = null,
    int? Repeats = null,
    int? RequestTimeoutSeconds = null);
