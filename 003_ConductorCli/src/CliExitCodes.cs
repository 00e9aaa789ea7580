namespace PriroTec.Conductor.Cli;

/// <summary>
/// Cikis kodlari kanit moduludur: kabuk kod satirinin ne oldugunu yorumlamadan bilecek kadar
/// ayrik tutulur. Donus teslim hali degistiyse kod 0, degisim yoksa zaman asimi 3, acik
/// bir tur da hic yoksa 4.
/// </summary>
internal static class CliExitCodes
{
    public const int Changed = 0;
    public const int Usage = 2;
    public const int Timeout = 3;

    /// <summary>`turns wait` icin: sorgunun donus teslim haline dusen hicbir acik tur yok — beklenecek teslim yok demektir.</summary>
    public const int NothingToWatch = 4;

    /// <summary>
    /// <c>turns wait</c> icin: kendi acik turu yok, fakat baska bir coordinator'a devredilmis acik turler var.
    /// Acik tur yok (beklenecek teslim yok, 4) ile ayni sey degildir.
    /// </summary>
    public const int HandedOver = 5;

    public const int Config = 10;
    public const int Unauthorized = 11;
    public const int Forbidden = 12;
    public const int Unavailable = 13;
    public const int Unreachable = 14;
    public const int AmbiguousCoordinator = 15;
    public const int UnexpectedResponse = 16;
    public const int Truncated = 17;
    public const int Cancelled = 130;
}
