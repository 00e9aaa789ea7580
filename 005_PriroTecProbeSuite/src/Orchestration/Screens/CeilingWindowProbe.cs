/*
 * Holds the result of probing one context window size: a verdict string and its reason, optional
 * throughput, token, timing and headroom figures, the allocation-check outcome and failures, the
 * effective config, GPU and role. Both factories leave every measurement and the config null, pass
 * no allocation failures and use a fixed GPU placeholder; NotLoaded records a load failure, not a
 * window limit.
 */
using PriroTec.ProbeSuite.Telemetry;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Tek bir pencere (context) boyutunun sınav sonucu.
/// </summary>
public sealed record CeilingWindowProbe(
    long Ctx,
    string Verdict,
    string Why,
    double? Tps,
    int? Tokens,
    double? Ms,
    string? Source,
    int? HeadroomMib,
    string AllocCheck,
    IReadOnlyList<string> AllocFailures,
    IReadOnlyDictionary<string, string>? EffectiveConfig,
    string Gpu,
    string Role)
{
    /// <summary>
    /// Defaults to an empty list, so records built by the constructor or either factory never hold
    /// null here.
    /// </summary>
    public IReadOnlyList<string> SetupDeviations { get; init; } = [];

    /// <summary>
    /// Neither the positional constructor nor the factories set this; callers supply it through an
    /// init expression.
    /// </summary>
    public EngineIdentity Engine { get; init; }

    /// <summary>Ölçülemedi.</summary>
    public static CeilingWindowProbe Unmeasured(long ctx, string why, string role, string allocCheck = "GOZLENMEDI") => new(
        ctx, CeilingWindowVerdicts.Olculemedi, why, null, null, null, null, null, allocCheck, [], null, "(okunmadi)", role);

    /// <summary>Yükleme başarısız — "sınır" DEĞİL, yükleme hatası.</summary>
    public static CeilingWindowProbe NotLoaded(long ctx, string why, string allocCheck, string role) => new(
        ctx, CeilingWindowVerdicts.Yuklenmedi, why, null, null, null, null, null, allocCheck, [], null, "(okunmadi)", role);
}
