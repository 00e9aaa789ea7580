namespace PriroTec.Conductor.Auth;

/// <summary>Cagiranin kimlik turu.</summary>
public enum CallerKind
{
    None,
    DashboardSession,
    Pat,
    // MCP erisim kontrolu ayni degeri bu adla okur
    Anonymous = None,
}
