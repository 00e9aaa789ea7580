namespace PriroTec.Conductor.Sandbox;

/// <summary>Is PAT'inin identity'deki durumu.</summary>
public enum SandboxTokenState
{
    Valid,
    Invalid,
    Unmeasured,
}
