namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>
/// Paketlenmis bir senaryo: her <c>PackedScenario</c> kendi fikstur setini tutar.
/// </summary>
public sealed record PackedScenario(string ScenarioId, IReadOnlyList<PackedFixture> Fixtures);
