namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>Bir pencere sınavının eşikleri.</summary>
public sealed record CeilingGateSnapshot(
    double FloorTps,
    int MinHeadroomMib,
    double VerifyTolerance,
    long BaselineContext,
    long SearchTop,
    long Step,
    double CollapseRatio,
    int MeasureMaxTokens);

/// <summary>
/// Pencere sınavının eşikleri — tüm çağıranların paylaştığı tek kaynak. Kullanılan eşikler
/// değişmez bir <see cref="CeilingGateSnapshot"/> olarak da verilir.
/// </summary>
public static class CeilingGates
{
    /// <summary>Bu tps değerinin altı "göçtü" demektir.</summary>
    public const double FloorTps = 20.0;

    /// <summary>Gereken en az boş VRAM (MiB).</summary>
    public const int MinHeadroomMib = 1536;

    /// <summary>Aynı-context tekrarında izin verilen oynaklık.</summary>
    public const double VerifyTolerance = 0.35;

    public const long BaselineContext = 65_536;
    public const long SearchTop = 131_072;        // tarama üst sınırı
    public const long Step = 8_192;
    public const double CollapseRatio = 0.5;

    public static CeilingGateSnapshot SnapshotWith(long effectiveSearchTop) => new(
        FloorTps, MinHeadroomMib, VerifyTolerance, BaselineContext,
        effectiveSearchTop, Step, CollapseRatio, 200);

    public static CeilingGateSnapshot Snapshot { get; } = SnapshotWith(SearchTop);
}
