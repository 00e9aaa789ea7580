namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>Pakete yazilacak tek fikstur: tur, paket ici dosya yolu, icerik ve (kod tabaninda) baselineRef.</summary>
public sealed record PackedFixture(string Kind, string File, byte[] Content, string? BaselineRef = null);
