using PriroTec.ProbeSuite.Campaigns;

namespace PriroTec.ProbeSuite.Suite;

/// <summary>Kampanya yuzunun baglami: suite'in taban dizini ve kampanya orkestrasyonu.</summary>
public sealed record ProbeSuiteContext(string SuitePaths, CampaignOrchestration Orchestration);
