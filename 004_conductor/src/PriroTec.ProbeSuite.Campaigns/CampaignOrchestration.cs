using PriroTec.Conductor.Probes;

namespace PriroTec.ProbeSuite.Campaigns;

/// <summary>Kampanya servisi ve kosucusu; kontrolorun orkestrasyon yuzu.</summary>
public sealed record CampaignOrchestration(ProbeCampaignService Campaigns, ProbeCampaignRunner Runner);
