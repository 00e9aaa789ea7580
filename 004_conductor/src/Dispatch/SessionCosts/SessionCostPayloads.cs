/*
 * Wire records for a session-cost upsert. Each session has activity bounds and a turn count, and
 * carries rows per day, per source and per model.
 */
namespace PriroTec.Conductor.Dispatch.SessionCosts;

public sealed record SessionCostUpsertPayload(
    IReadOnlyList<SessionCostSessionPayload> Sessions);

public sealed record SessionCostSessionPayload(
    string SessionId,
    string Layer,
    int TurnsDriven,
    DateTime FirstActivityAt,
    DateTime LastActivityAt,
    IReadOnlyList<SessionCostRowPayload> Rows);

/// <summary>
/// Token counts are nullable, so a missing count stays distinct from zero.
/// </summary>
public sealed record SessionCostRowPayload(
    string Day,
    string Source,
    string Model,
    long? InputTokens,
    long? OutputTokens,
    long? CacheWrite1hTokens,
    long? CacheWrite5mTokens,
    long? CacheReadTokens,
    int MessageCount);
