namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The main room's delivery facts after the seeding sentence: the last stop
/// reason, the targets delivered to, and optionally the failed sends and the
/// journal writes observed for the turn.
/// </summary>
public sealed record TurnMainTail(string LastStopReason, System.Collections.Generic.IReadOnlyList<string> DeliveredTo, System.Collections.Generic.IReadOnlyList<TurnFailedSend> FailedTo = null, System.Collections.Generic.IReadOnlyList<TurnJournalWrite> Journals = null);

/// <summary>
/// One failed observed delivery attempt: the wire line and the target it was
/// addressed to.
/// </summary>
public sealed record TurnFailedSend(int Line, string To);

/// <summary>
/// One observed journal write attributed to this turn, with the "kind" values
/// of the records it carried.
/// </summary>
public sealed record TurnJournalWrite(int Line, string TaskRef, int? PhaseNumber, System.Collections.Generic.IReadOnlyList<string> Kinds, System.DateTimeOffset? At, string IssueRef = null, int? WorkOrdinal = null);

/// <summary>
/// One model's usage on the observed surface: the model the turn ran on, its
/// token counts and the number of messages counted.
/// </summary>
public sealed record TurnModelUsage(string Model, long? InputTokens, long? OutputTokens, long? CacheWrite1h, long? CacheWrite5m, long? CacheRead, int MessageCount);
