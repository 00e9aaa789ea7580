namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>Bir runner'in model kaynagi: modellerini kesfeder.</summary>
public interface IModelDiscoveryProvider
{
    string Runner { get; }

    /// <summary>Kaynak tam mi: eksik kalan kimlikler budanabilir.</summary>
    bool SourceAuthoritative { get; }

    Task<DiscoveryOutcome> DiscoverAsync(CancellationToken cancellationToken = default);
}
