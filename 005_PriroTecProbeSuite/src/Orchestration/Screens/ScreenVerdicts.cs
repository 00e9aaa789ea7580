namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Ekran türlerinin hüküm kümesi, tek yerde.
/// Her küme <see cref="Kosulamadi"/> ile başlar.
/// </summary>
public static class ScreenVerdicts {
    public const string Kosulamadi = "KOSULAMADI"; // önce bu

    public const string Surulebilir = "SURULEBILIR";
    public const string Surulemez = "SURULEMEZ";

    public const string TavanVar = "TAVAN_VAR";
    public const string TavanYok = "TAVAN_YOK";

    public const string Kullanilabilir = "KULLANILABILIR";
    public const string Etkisiz = "ETKISIZ";

    public static IReadOnlyCollection<string> For (string kind) => kind switch {
        "driveability" => [Kosulamadi, Surulebilir, Surulemez],
        "ceiling" => [Kosulamadi, TavanVar, TavanYok],
        "effort" => [Kosulamadi, Kullanilabilir, Etkisiz],
        _ => [],
    };

    /// <summary>Hükmün türün kümesinde olup olmadığını denetler.</summary>
    public static bool IsValidFor (string kind, string? verdict)
        => verdict is not null && For(kind).Contains(verdict, StringComparer.Ordinal);
}
