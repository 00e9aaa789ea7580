/*
 * Holds one probe run as an immutable positional record; results such as axis results, warnings
 * and evidence paths are plain strings, while coded error details and warning parts are optional.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The last seven parameters default to null, so callers may omit them. Generated equality compares
/// the list and dictionary members by reference, not by contents.
/// </summary>
public sealed record ProbeRunView(
    string Id,
    string ModelKey,
    string Status,
    string Plan,
    IReadOnlyList<string> Axes,
    string RepoRoot,
    string BaseUrl,
    string OutcomeSummary,
    string InputProvenance,
    string EffectiveLoadConfig,
    string DiskLoadConfig,
    string AxisResults,
    string Warnings,
    string EvidencePaths,
    string? Error,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? CompletedAt,
    string Reasoning,
    long? ContextLength,
    long? DeclaredContext,
    long? MaxOutput,
    string Sampling,
    IReadOnlyList<string> Cases,
    string Kind,
    long? SearchTop,
    string? ErrorCode = null,
    IReadOnlyDictionary<string, object?>? ErrorParams = null,
    IReadOnlyList<CodedPart>? WarningParts = null
    , string? DispatchTopology = null
    , int? Repeats = null
    , int? RequestTimeoutSeconds = null
    , string? FixtureVersionId = null);
