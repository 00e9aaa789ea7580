namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>Fazi serit PAT'i ile devralir (McpPhaseTakeOverClient).</summary>
public interface IPhaseTakeOverClient
{
    Task<PhaseTakeOver> TakeOverAsync(PhaseTakeOverRequest request, string lanePat, CancellationToken cancellationToken = default);
}
