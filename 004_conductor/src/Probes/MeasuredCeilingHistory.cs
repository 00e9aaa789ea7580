namespace PriroTec.Conductor.Probes;

/// <summary>
/// Bir model icin son olcum, ayni konfigurasyondaki olcumler ve baska
/// konfigurasyondaki olcumlerin sayisi.
/// </summary>
public sealed record MeasuredCeilingHistory(
    // En son olcum; kayit yoksa null.
    MeasuredCeiling? Latest,
    // Ayni konfigurasyonda yapilmis olcumler; bos liste = "daha once hic olculmedi".
    IReadOnlyList<MeasuredCeiling> SameConfig,
    // Baska konfigurasyonda yapilmis olcum sayisi.
    int OtherCount
);
