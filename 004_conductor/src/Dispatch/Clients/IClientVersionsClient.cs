namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>Gateway'in asgari istemci surumlerini okur (ClientVersionsClient).</summary>
public interface IClientVersionsClient
{
    Task<SupportedClientVersions> GetAsync(CancellationToken cancellationToken = default);
}
