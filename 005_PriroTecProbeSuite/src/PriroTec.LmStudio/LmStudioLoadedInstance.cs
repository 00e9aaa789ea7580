namespace PriroTec.LmStudio;

/// <summary>Yuklu bir model ornegi: ornek kimligi, model anahtari ve LM Studio'nun bildirdigi efektif yukleme ayari.</summary>
public sealed record LmStudioLoadedInstance(
    string Id,
    string ModelKey,
    IReadOnlyDictionary<string, string> EffectiveConfig);
