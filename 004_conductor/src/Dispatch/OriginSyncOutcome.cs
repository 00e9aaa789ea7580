namespace PriroTec.Conductor.Dispatch;

/// <summary>Origin'e gore olcumun sonucu.</summary>
public enum OriginSyncOutcome
{
    NoRemote,
    Unmeasured,
    Level,
    FastForwarded,
    Blocked,
}
