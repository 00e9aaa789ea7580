namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>Calistirma motorunun adi ve surumu.</summary>
public sealed record EngineIdentity(string Name, string Version);
