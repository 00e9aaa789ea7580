namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>
/// Minimal lane‑lock status envelope — what Status returns.
/// </summary>
public sealed record LaneLockStatusView(string Id,
                    string Status,
                    string Outcome,
                    string Class)
{
    public static LaneLockStatusView From(LaneLockJob job) =>
    new LaneLockStatusView(job.Id, job.Status, job.Outcome, job.Class);
}
