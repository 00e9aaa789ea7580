namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>Stuck göstergesi + job tarama tek sözleşmesi: görev sayısı ve fazlar diliminden çıkabilen
/// toplam faz sayısı. Sayı görevden görünür; hiçbir çağıran uydurmaz.</summary>
public sealed record OpenWorkCount(int Tasks, int Phases, IReadOnlyList<string> Refs);
