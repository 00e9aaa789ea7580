namespace PriroTec.Conductor.Dispatch.Discovery;

/// <summary>Resolves discovery providers by runner name and dispatches view-only discovery.</summary>
public sealed class ModelDiscoveryService
{
    private readonly IReadOnlyDictionary<string, IModelDiscoveryProvider> byRunner;

    public ModelDiscoveryService(IEnumerable<IModelDiscoveryProvider> providers)
        => byRunner = providers.ToDictionary(p => p.Runner, StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Runners => byRunner.Keys.OrderBy(k => k).ToList();

    /// <summary>Discovers models for a runner; an unknown runner throws via RunnerSelector.Unknown.</summary>
    public async Task<DiscoveryOutcome> DiscoverAsync(string runner, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(runner) || !byRunner.TryGetValue(runner.Trim(), out var provider))
            throw RunnerSelector.Unknown(runner, Runners);
        return await provider.DiscoverAsync(cancellationToken);
    }

    /// <summary>Whether the provider's resolved discovery source is authoritative
    /// (omissions may prune curated ids to stale). Unknown runner -> false (conservative).</summary>
    public bool IsSourceAuthoritative(string runner)
        => !string.IsNullOrWhiteSpace(runner)
           && byRunner.TryGetValue(runner.Trim(), out var p)
           && p.SourceAuthoritative;
}
