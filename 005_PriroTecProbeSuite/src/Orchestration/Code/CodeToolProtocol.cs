namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Kosumun arac cagrisi protokolu (bilgi amacli kolon).</summary>
public enum CodeToolProtocol
{
    Unknown,
    Valid,
    Malformed,
}
