namespace PriroTec.Conductor.Probes;

/// <summary>Arka plan isinin turu.</summary>
public static class RunKind
{
    public const string Campaign = "campaign";
}
