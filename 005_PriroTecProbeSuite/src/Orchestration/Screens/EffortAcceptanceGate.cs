using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Kabul kartının çaba kolu için katalog beyanı: modelin katalogda bildirdiği
/// seçenekler (Options) ya da beyanın okunamama nedeni (Gap).
/// </summary>
public sealed record EffortCatalogDeclaration(IReadOnlyList<string>? Options, string? Gap)
{
    /// <summary>
    /// Taze gezinim: <see cref="LmStudioModelInfo.ReasoningAllowedOptions"/>
    /// doğrudan okunur. Modelin katalog kaydı ya da beyanı yoksa okuma
    /// seçenek yerine eksiklik nedenini yazar.
    /// </summary>
    public static EffortCatalogDeclaration Of(LmStudioModelInfo? model) =>
        model is null
            ? new EffortCatalogDeclaration(null, "katalogda-model-yok")
            : model.ReasoningAllowedOptions is null
                ? new EffortCatalogDeclaration(null, "katalogda-beyan-yok")
                : new EffortCatalogDeclaration(model.ReasoningAllowedOptions, null);

    /// <summary>Katalog okunamadı (gezinim hatası vb.) — neden Gap'e yazılır.</summary>
    public static EffortCatalogDeclaration Unread(string reason) =>
        new(null, "katalog-okunamadi: " + reason);
}

/// <summary>
/// Beyan hangi kaynaktan okundu ve üç-yollu sonuç hücresi.
/// Supported: ölçülmüş desteklenen çabalar ya da ölçüm yoksa katalog beyanı.
/// Warning: uyari_satiri kanalı. Catalog: katalog beyanı.
/// Conflict: ölçülen ve katalog kümeleri farklı.
/// </summary>
public sealed record EffortDeclarationSource(
    string? Source,
    IReadOnlyList<string>? Supported,
    IReadOnlyList<string>? Warning,
    IReadOnlyList<string>? Catalog,
    string? CatalogGap,
    bool Conflict)
{
    /// <param name="samples">Kapı çağrısına kadar biriken sarma turu örnekleri.</param>
    public static EffortDeclarationSource Resolve(
        IReadOnlyList<EffortSample> samples, EffortCatalogDeclaration catalog)
    {
        // İlk boş olmayan ölçülen liste alınır; ölçüm yoksa katalog beyanı kullanılır.
        var supported = samples.Select(s => s.EngineSupported)
            .FirstOrDefault(l => l is { Count: > 0 });
        var overlay = catalog?.Options;
        var catalogGap = catalog is null ? "katalog-okunamadi" : catalog.Gap;
        var conflict = supported is not null && overlay is not null &&
            !supported.ToHashSet(StringComparer.Ordinal).SetEquals(overlay);
        return (supported, overlay) switch
        {
            (null, null) => new EffortDeclarationSource(null, null, null, null, catalogGap,
                Conflict: false),
            (null, _) => new EffortDeclarationSource("katalog", overlay, null, overlay,
                CatalogGap: null, Conflict: false),
            _ => new EffortDeclarationSource("uyari-satiri", supported, supported, overlay,
                catalogGap, conflict),
        };
    }
}

/// <summary>Sonuç hücresinin bir kolu — seçenek başı.</summary>
public sealed record EffortAcceptanceArm(
    string Effort,
    string Status,
    string? Fingerprint,
    IReadOnlyList<int>? InputTokens,
    int Requests,
    string? Reaction,
    string? FallbackTo,
    string? Gap);

/// <summary>
/// Kabul kapısının birleşik kararı. Declaration beyanın hangi kaynaktan
/// okunduğunu taşır.
/// </summary>
public sealed record EffortAcceptanceJudgment(
    string? Verdict,
    IReadOnlyList<string>? Selectable,
    IReadOnlyList<EffortAcceptanceArm>? Arms,
    string? PanelDefault,
    int? ReferenceInputTokens,
    string? ReferenceGap,
    IReadOnlyList<string> Supported,
    IReadOnlyList<string> Censored)
{
    public EffortDeclarationSource? Declaration { get; init; }
}
