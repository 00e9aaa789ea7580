namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>Bir modelin LM Studio'daki yuklu penceresi; okunamadiysa null ve nedeni. NotLoaded: model yuklu degil.</summary>
public sealed record LoadedWindowReading(long? ContextTokens, string Detail, bool NotLoaded);
