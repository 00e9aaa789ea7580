namespace PriroTec.LmStudio;

/// <summary>
/// Efektif yukleme ayarinin (LM Studio'nun okunan config'i) istenen ya da diskteki degerle kiyasi.
/// Sapma yoksa ya da deger okunmadiysa null; varsa uyari metni.
/// </summary>
public static class EffectiveConfigValidation
{
    public const string ContextLengthKey = "context_length";
    public const string ParallelKey = "parallel";

    public static string? ContextLengthDeviation(IReadOnlyDictionary<string, string>? effective, long requested) =>
        Context(effective) is { } actual && actual != requested
            ? $"efektif context_length {actual} != istenen {requested} -- kosum baska pencerede alindi"
            : null;

    public static string? DiskContextLengthDeviation(IReadOnlyDictionary<string, string>? effective, long diskContext) =>
        Context(effective) is { } actual && actual != diskContext
            ? $"efektif context_length {actual} != disk config {diskContext} -- yukleme disk ayarindan sapti"
            : null;

    /// <summary>Paralel oturum 1'den buyukse pencere oturumlar arasinda bolunur.</summary>
    public static string? ParallelDeviation(IReadOnlyDictionary<string, string>? effective) =>
        effective is not null && LmStudioJson.Long(effective, ParallelKey) is > 1 and var parallel
            ? $"efektif parallel {parallel} > 1 -- context penceresi oturumlar arasinda bolunur"
            : null;

    private static long? Context(IReadOnlyDictionary<string, string>? effective) =>
        effective is null ? null : LmStudioJson.Long(effective, ContextLengthKey);
}
