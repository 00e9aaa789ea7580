namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
///     Bloklama nedenleri: <c>"stale"</c> / <c>"stale-unknown"</c> / <c>"ineffective"</c> /
///     <c>"unmeasured"</c> / <c>"unread"</c>. <c>null</c> = bloklu değil.
/// </summary>
public static class LocalEffortBlocks
{
    public const string Unmeasured = "unmeasured";
    public const string Ineffective = "ineffective";
    public const string Stale = "stale";
    public const string StaleUnknown = "stale-unknown";
    public const string Unread = "unread";

    /// <summary>Kapalı küme.</summary>
    public static readonly IReadOnlyList<string> All = [Unmeasured, Ineffective, Stale, StaleUnknown, Unread];
}

/// <summary>
///     Yerel bir model için okunan effort seçenekleri; bloklu ise <see cref="Block" /> ve <see cref="Reason" /> doludur.
/// </summary>
public sealed record LocalEffortOptions(
    string ModelId,
    string State,            // ölçümün durumu — KULLANILABILIR | ETKISIZ | OLCULMEDI; okunamazsa "OLCULEMEDI"
    string? Staleness,       // ölçümün güncelliği (GUNCEL | BAYAT | ...); bazı bloklu durumlarda null
    IReadOnlyList<IReadOnlyList<string>> Classes,   // ölçüm sınıfları; bloklu ise boş
    IReadOnlyList<string> Selectable,               // seçilebilir effort değerleri; bloklu ise boş
    string? RunId,           // koşu kimliği
    string? Block,           // LocalEffortBlocks.All kümesinden; bloklu değilse null
    string? Reason);         // bloklama açıklaması; bloklu değilse null
