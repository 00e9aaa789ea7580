using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Ölçüm kaydındaki config hash'ini diskte şimdi okunan hash ile karşılaştırır.
/// </summary>
public static class MeasurementStaleness
{
    public const string Guncel = "GUNCEL";
    public const string Bayat = "BAYAT";
    public const string Bilinmiyor = "BILINMIYOR";

    /// <summary>
    /// Eksik taraf BILINMIYOR; aksi hâlde eşitse GUNCEL, değilse BAYAT.
    /// <see cref="StringComparison.OrdinalIgnoreCase"/>: hash'ler hex, büyük/küçük harf anlam taşımaz.</summary>
    public static string Compare(string? measuredHash, string? currentHash)
    {
        if (string.IsNullOrWhiteSpace(measuredHash) || string.IsNullOrWhiteSpace(currentHash))
        {
            return Bilinmiyor;
        }

        return string.Equals(measuredHash, currentHash, StringComparison.OrdinalIgnoreCase) ? Guncel : Bayat;
    }

    /// <summary>Hash'in ekranda gösterilen sekiz haneli öneki; hash yoksa "hash yok" metni.</summary>
    private static string Short(string? hash) => Prefix(hash) ?? ConductorMessages.Text("probe.staleness.note#part.hash.none");

    /// <summary>BAYAT ve BILINMIYOR için kodlu not; diğer kararlar için <c>null</c>.</summary>
    public static CodedText? CodedNote(string verdict, string? measuredHash, string? currentHash) => verdict switch
    {
        Bayat => CodedText.Of(
            "probe.staleness.stale",
            ConductorMessages.Text("probe.staleness.note#stale", ("measured", Short(measuredHash)), ("current", Short(currentHash))),
            ("measured", Prefix(measuredHash)),
            ("current", Prefix(currentHash))),
        Bilinmiyor => CodedText.Of(
            "probe.staleness.unknown",
            ConductorMessages.Text("probe.staleness.note#unknown")),
        _ => null,
    };

    /// <summary>Kodlu notun yalnız metni.</summary>
    public static string? Note(string verdict, string? measuredHash, string? currentHash) => CodedNote(verdict, measuredHash, currentHash)?.Text;

    /// <summary>Hash'in ilk sekiz hanesi; boş hash için <c>null</c>.</summary>
    private static string? Prefix(string? hash) => string.IsNullOrWhiteSpace(hash) ? null : (hash.Length > 8 ? hash[..8] : hash);
}
