using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Bir modelin <b>salt‑okuma</b> ölçüm özeti: sınıflar, seçilebilir küme, kollar,
/// kurulum, geçmiş ve disk config hash'ine göre tazelik tek görünümde.
/// </summary>
/// <param name="ModelKey">Ölçümlenen model anahtarı.</param>
/// <param name="State">Ölçümün durumu (ör. OLCULMEDI).</param>
/// <param name="Classes">Motor bağdaş sınıfları (aynı sınıfa düşenler birlikte).</param>
/// <param name="Selectable">Kabul edilebilecek en iyi küme.</param>
/// <param name="Overlapping">En iyi kümeyle örtüşen ek modeller.</param>
/// <param name="Excluded">Dışarıda kalanların neden satırları.</param>
/// <param name="RunId">Bakılan run; <c>null</c> = bu modelin henüz ölçümü yok.</param>
/// <param name="MeasuredAt">Run'daki ölçüm zamanı (UTC).</param>
/// <param name="DiskConfigHash">Run'da kaydedilen disk config hash'i.</param>
/// <param name="Staleness">GUNCEL/BAYAT/BILINMIYOR — diskteki ≠ run'daki.</param>
/// <param name="CurrentConfigHash">Diskte şimdi okunan hash (bayat notu yazısı için).</param>
/// <param name="Hardware">Donanım imzası; <c>null</c> = henüz kayıtlı değil.</param>
/// <param name="Arms">Öneri yüzeyindeki kolların kopyaları.</param>
/// <param name="Setup">Motor ayarları ve bedeli.</param>
/// <param name="SameConfigHistory">Bu config'le koşmuş kayıtlar.</param>
/// <param name="OtherConfigCount">BAŞKA config'ler altında koşmuş kayıt sayısı.</param>
/// <param name="LastBlockedAttempt">Bu config'le denenip bütçe duvarına takılanlar arasındaki EN YENİ; yoksa <c>null</c>.</param>
public sealed record MeasuredEffortView(
    string ModelKey, string State,
    IReadOnlyList<IReadOnlyList<string>> Classes,
    IReadOnlyList<string> Selectable,
    IReadOnlyList<string> Overlapping,
    IReadOnlyList<string> Excluded,
    string? RunId, DateTimeOffset? MeasuredAt,
    string? DiskConfigHash, string Staleness, string? CurrentConfigHash,
    HardwareSignature? Hardware,
    IReadOnlyList<EffortArm> Arms,
    EffortSetup Setup,
    IReadOnlyList<EffortHistoryEntry> SameConfigHistory,
    int OtherConfigCount,
    CeilingBlockedAttempt? LastBlockedAttempt)
{
    /// <summary>Önerinin kabul kaydından türeyen özet; <c>null</c> = kabul kaydı yok.</summary>
    public required EffortAcceptance? Acceptance { get; init; }
}
