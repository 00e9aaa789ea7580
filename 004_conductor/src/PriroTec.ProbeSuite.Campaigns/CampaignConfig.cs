/*
 * Holds a checked campaign setup and turns it into the request body that the campaign service
 * takes.
 */
using PriroTec.Conductor.Probes;

namespace PriroTec.ProbeSuite.Campaigns;

/// <summary>Dogrulanmis kampanya kurulumu.</summary>
public sealed record CampaignConfig(string SuitePaths, string Model, string BaseUrl, long? ContextLength,
    long? DeclaredContext, long? MaxOutput, string Sampling, string RepoRoot, IReadOnlyList<string> CanaryCases,
    IReadOnlyList<string> Arms, IReadOnlyDictionary<string, CampaignArmBudget>? Budgets, bool CanaryOnly)
{
    /// <summary>
    /// An empty arm list goes out as null; all other fields pass through unchanged, in the body's
    /// parameter order.
    /// </summary>
    internal CreateCampaignBody Body => new(Model, RepoRoot, Sampling, CanaryCases, BaseUrl, ContextLength,
        DeclaredContext, MaxOutput, Arms.Count > 0 ? Arms : null, Budgets, CanaryOnly);
}
