namespace PriroTec.Conductor.Dispatch;

/// <summary>Taban dalinin origin'e gore durumu.</summary>
public enum OriginBranchState
{
    Absent,
    Current,
    Behind,
    Ahead,
    Unmeasured,
}
