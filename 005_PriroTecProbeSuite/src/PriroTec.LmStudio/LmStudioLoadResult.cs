namespace PriroTec.LmStudio;

/// <summary>Bir yukleme cagrisinin sonucu: durum ("loaded" ise yuklu), ornek kimligi ve efektif ayar.</summary>
public sealed record LmStudioLoadResult(
    string? Status,
    string? InstanceId,
    IReadOnlyDictionary<string, string> EffectiveConfig)
{
    public bool Loaded => string.Equals(Status, "loaded", StringComparison.OrdinalIgnoreCase);
}
