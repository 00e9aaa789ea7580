/*
 * Fixed verdict strings for a window probe; the probe record's Unmeasured and NotLoaded factories
 * use Olculemedi and Yuklenmedi.
 */
namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Pencere sınavının verdikt dizgeleri.
/// </summary>
public static class CeilingWindowVerdicts
{
    public const string Pass = "PASS";
    public const string Tasti = "TASTI";
    public const string PayYok = "PAY_YOK";
    public const string Yavas = "YAVAS";
    public const string Yuklenmedi = "YUKLENMEDI";
    public const string Olculemedi = "OLCULEMEDI";

    /// <summary>
    /// Holds each of the six constants once, in declaration order.
    /// </summary>
    public static IReadOnlyCollection<string> All { get; } =
        [Pass, Tasti, PayYok, Yavas, Yuklenmedi, Olculemedi];
}
