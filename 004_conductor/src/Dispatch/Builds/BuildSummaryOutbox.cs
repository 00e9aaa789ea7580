namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>A build summary waiting in the outbox for delivery, with its attempt count and last error.</summary>
public sealed record BuildSummaryOutboxItem(string JobId, long Version, int Attempts, string LastError);

/// <summary>What is waiting in the outbox, as counts per state plus the last error.</summary>
public sealed record BuildSummaryOutboxStatus(int Queued, int Pending, int Sent, int Failing, int DeadLettered, string LastError);
