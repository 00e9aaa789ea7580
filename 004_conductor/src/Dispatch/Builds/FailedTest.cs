namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Raporun basarisiz bir testi: adi ve (kirpilmis) hata iletisi.</summary>
public sealed record FailedTest(string Name, string? Message = null);
