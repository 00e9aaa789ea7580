/*
 * Record types carrying per-transcript scan state, queued session-cost outbox entries and an
 * aggregate outbox status snapshot; they hold data only, with no logic.
 */
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

public sealed record SessionTranscriptState(
    string Path, string SessionId, string Kind, long Length, DateTimeOffset ModifiedAt,
    TurnTranscriptPosition Position, IReadOnlyList<TurnDayModelUsage> Usage,
    IReadOnlyList<string> RecentIds, string Cwd,
    DateTimeOffset? FirstActivityAt, DateTimeOffset? LastActivityAt)
{
    /// <summary>
    /// Defaults to an empty map compared ordinally, so a record built without setting Undated never
    /// exposes null and its keys match case-sensitively.
    /// </summary>
    public IReadOnlyDictionary<string, int> Undated { get; init; }
        = new Dictionary<string, int>(StringComparer.Ordinal);
}

public sealed record SessionCostOutboxItem(
    string SessionId, long Version, int Attempts, string? SentProject,
    int? SentTurnsDriven);

public sealed record SessionCostOutboxStatus(
    int Queued, int Pending, int Sent, int Withdrawn, int Excluded,
    int Failing, int DeadLettered, int Transcripts, string? LastError,
    IReadOnlyDictionary<string, int> Unscoped,
    IReadOnlyDictionary<string, int> Undated)
{
    /// <summary>
    /// Both lists default to empty, so callers can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<SessionCostParkedRoute> ParkedRoutes { get; init; } = [];
    public IReadOnlyList<SessionTranscriptSourceScan> Sources { get; init; } = [];
}
