/*
 * Immutable records carrying turn token-usage reports: a paged totals report split into groups,
 * and a time series whose buckets each hold their own coverage, tokens and per-model groups.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

using PriroTec.Conductor.Errors;

/// <summary>
/// Paging state travels in Total, Offset, Limit and the nullable NextOffset; Sort and Dir default
/// to chronological ascending when omitted.
/// </summary>
public sealed record TurnUsageTotalsReport(
    TurnUsageFilter Filter,
    string GroupBy,
    TurnUsageCoverage Coverage,
    TurnUsageTokens Tokens,
    IReadOnlyList<TurnUsageGroup> Groups,
    int Total,
    int Offset,
    int Limit,
    int? NextOffset,
    string MessageCode,
    IReadOnlyDictionary<string, object> MessageParams,
    IReadOnlyList<CodedPart> MessageParts,
    string Sort = "chronological",
    string Dir = "asc");

public sealed record TurnUsageSeriesBucket(
    DateTimeOffset Start,
    DateTimeOffset End,
    TurnUsageCoverage Coverage,
    TurnUsageTokens Tokens,
    IReadOnlyList<TurnUsageGroup> Models);

/// <summary>
/// Unlike the totals report, this one has no paging fields, and it carries a note code and
/// parameters alongside the message.
/// </summary>
public sealed record TurnUsageSeriesReport(
    TurnUsageFilter Filter,
    string Range,
    string Bucket,
    string GroupBy,
    DateTimeOffset From,
    DateTimeOffset Until,
    TurnUsageCoverage Coverage,
    TurnUsageTokens Tokens,
    IReadOnlyList<TurnUsageSeriesBucket> Buckets,
    string NoteCode,
    IReadOnlyDictionary<string, object> NoteParams,
    string MessageCode,
    IReadOnlyDictionary<string, object> MessageParams);
