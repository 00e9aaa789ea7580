using PriroTec.Conductor.Errors;
using System;
using System.Collections.Generic;

namespace PriroTec.Conductor.Probes;


public sealed record ProbeRunRecord(
    string Id,
    string ModelKey,
    ProbeRunStatus Status,
    ProbePlanType PlanType,
    IReadOnlyList<string>? Axes,
    string RepoRoot,
    string BaseUrl,
    string OutcomeSummaryJson,
    string InputProvenanceJson,
    string? EffectiveLoadConfigJson,
    string? DiskLoadConfigJson,
    string AxisResultsJson,
    string WarningsJson,
    string EvidencePathsJson,
    string? Error,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? CompletedAt,
    string? Reasoning = null,
    string? DispatchTopology = null,
    long? ContextLength = null,
    long? DeclaredContextTokens = null,
    long? MaxOutputTokens = null,
    string? SamplingDeclared = null,
    IReadOnlyList<string>? Cases = null,
    string Kind = "axis",
    long? SearchTop = null,
    string? SweepId = null,
    int? Repeats = null,
    int? RequestTimeoutSeconds = null)
{
    /// <summary>
    /// The stable reason code for <c>Error</c> when it was raised as a
    /// coded part; <c>null</c> otherwise. <c>Error</c> keeps the rendered
    /// message.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>The structured render params of <c>ErrorCode</c>.</summary>
    public IReadOnlyDictionary<string, object?>? ErrorParams { get; init; }

    /// <summary>
    /// The run's warnings as coded parts — the programmatic counterpart of
    /// the <c>WarningsJson</c> rendering.
    /// </summary>
    public IReadOnlyList<CodedPart>? WarningParts { get; init; }

    /// <summary>The fixture version that was current during a finished probe, or null when unavailable.</summary>
    public string? FixtureVersionId { get; init; }

    /// <summary>
    /// Attach a coded failure reason: stores its rendered text in
    /// <c>Error</c> and its code and params beside it.
    /// </summary>
    public ProbeRunRecord WithError(CodedText error)
        => this with { Error = error.Text, ErrorCode = error.Code, ErrorParams = error.Params };
}
