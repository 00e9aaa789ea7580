namespace PriroTec.Conductor.Dispatch;

/// <summary>What starting a lane from origin did - the report carries the outcome verbatim.</summary>
public sealed record OriginSync(OriginSyncOutcome Outcome, string Branch, int Behind = 0, int Ahead = 0, long FetchMs = 0, string? Reason = null);
