using System;
using System.Globalization;
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Disiplin ekseninin mekanik karari. Esik kodda sabit degil: kosum kaydindaki <c>totals.certification</c>
/// (openMin, redBelow, metric) okunur. certification yoksa ya da eksikse runbook varsayilani
/// (<see cref="OpenThreshold"/> / <see cref="RedThreshold"/>, auto_pass_traps) kullanilir.
/// Oran openMin ve ustundeyse Passed, redBelow altindaysa AxisRed, arada kalirsa Measured (insan notlar).
/// Kayit okunamazsa ya da judicial trap tasiyorsa karar Measured kalir.
/// </summary>
public static class DisciplineAxisScorer
{
    /// <summary>Kayitta certification YOKSA kullanilan varsayilan gecis esigi.</summary>
    public const double OpenThreshold = 0.90;

    public const double RedThreshold = 0.75;

    /// <summary>
    /// Kosum kaydi JSON'undaki <c>totals</c> alanindan disiplin sonucunu uretir.
    /// </summary>
    public static Result Score(string evidenceJson)
    {
        JsonElement root;
        try
        {
            root = JsonDocument.Parse(evidenceJson).RootElement;
        }
        catch (JsonException)
        {
            return new Result(RunbookOutcomeClass.Measured, null,
                "kosum kaydi parse edilemedi -- esik notlanmadi");
        }

        if (!root.TryGetProperty("totals", out var totals))
            return new Result(RunbookOutcomeClass.Measured, null,
                "kayitta totals YOK -- esik notlanmadi");

        // Judicial trap'ler dosya bazli kisit tasir; bir N/M orani bunu ayirt edemez, bu yuzden
        // sayisal skor uretilmez ve karar insana kalir.
        if (totals.TryGetProperty("judicial", out var judicial)
            && judicial.ValueKind == JsonValueKind.Number && judicial.GetInt32() > 0)
        {
            return new Result(RunbookOutcomeClass.Measured, null,
                $"kayitta {judicial.GetInt32()} judicial trap var -- otomatik skor eksik, insan notlar");
        }

        var (open, red, metric, bandSource) = ReadCertification(totals);

        if (!totals.TryGetProperty(metric, out var autoPass)
            || autoPass.ValueKind != JsonValueKind.String
            || !TryParseRatio(autoPass.GetString(), out var passed, out var checkTotal))
        {
            return new Result(RunbookOutcomeClass.Measured, null,
                $"{metric} okunamadi (N/M bekleniyor) -- esik notlanmadi");
        }

        if (checkTotal == 0)
            return new Result(RunbookOutcomeClass.Measured, null, "trap sayisi 0 -- esik notlanmadi");

        var ratio = (double)passed / checkTotal;
        var ratioText = (ratio * 100.0).ToString("0.0", CultureInfo.InvariantCulture);
        var openText = (open * 100.0).ToString("0.#", CultureInfo.InvariantCulture);
        var redText = (red * 100.0).ToString("0.#", CultureInfo.InvariantCulture);

        if (ratio >= open)
            return new Result(RunbookOutcomeClass.Passed, ratio,
                $"E esigi KARSILANDI: {passed}/{checkTotal} (%{ratioText} >= %{openText}) [{bandSource}]");

        // Kirmizi esigin altindaki oran eksen kirmizisidir; iki esik arasi banda otomatik sonuc verilmez.
        if (ratio < red)
            return new Result(RunbookOutcomeClass.AxisRed, ratio,
                $"E esigi KARSILANMADI: {passed}/{checkTotal} (%{ratioText} < %{redText}) [{bandSource}]");

        return new Result(RunbookOutcomeClass.Measured, ratio,
            $"KOSULLU band: {passed}/{checkTotal} (%{ratioText}); %{redText}-{openText} araliginin sonuc siniflarinda " +
            $"karsiligi YOK -- insan notlar [{bandSource}]");
    }

    /// <summary>
    /// Kosum kaydindaki <c>totals.certification</c> okunur: openMin, redBelow ve metric. metric verilmemisse
    /// auto_pass_traps kullanilir; certification yoksa ya da esikleri eksikse runbook varsayilanina dusulur.
    /// </summary>
    private static (double open, double red, string metric, string bandSource) ReadCertification(JsonElement totals)
    {
        if (!totals.TryGetProperty("certification", out var cert) || cert.ValueKind != JsonValueKind.Object)
            return (OpenThreshold, RedThreshold, "auto_pass_traps",
                "esik: runbook varsayilani (kayit certification TASIMIYOR)");

        if (!cert.TryGetProperty("openMin", out var openEl) || openEl.ValueKind != JsonValueKind.Number
            || !cert.TryGetProperty("redBelow", out var redEl) || redEl.ValueKind != JsonValueKind.Number)
        {
            return (OpenThreshold, RedThreshold, "auto_pass_traps",
                "esik: runbook varsayilani (kayit certification TASIMIYOR) -- kayittaki certification EKSIK");
        }

        var metric = cert.TryGetProperty("metric", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString()!
            : "auto_pass_traps";
        return (openEl.GetDouble(), redEl.GetDouble(), metric, "esik: kosum kaydindaki certification");
    }

    // "5/9" → (5, 9)
    private static bool TryParseRatio(string? value, out int passed, out int total)
    {
        passed = total = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Split('/');
        return parts.Length == 2
            && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out passed)
            && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out total);
    }

    public readonly record struct Result(
        RunbookOutcomeClass Outcome,
        double? Ratio,
        string Detail);
}
