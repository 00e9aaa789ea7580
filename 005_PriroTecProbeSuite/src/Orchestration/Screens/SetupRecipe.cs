using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Bir modelin kurulum tarifi: yükleme ayarları, donanım kapasitesi, kanıt,
/// gerekçe ve isteğe bağlı örnekleme ayarları.
/// </summary>
public sealed record SetupRecipe (
    [property: JsonPropertyName("modelKey")] string ModelKey,
    [property: JsonPropertyName("load")] SetupRecipeLoad Load,
    [property: JsonPropertyName("hardware")] SetupRecipeHardware? Hardware,
    [property: JsonPropertyName("evidence")] SetupRecipeEvidence? Evidence,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("sampling")] SetupRecipeSampling? Sampling = null);

/// <summary>
/// Yükleme ayarı. Her alan isteğe bağlıdır; bilinmeyen değer <c>null</c>'dur.
/// </summary>
public sealed record SetupRecipeLoad (
    [property: JsonPropertyName("kCacheQuantization")] string? KCacheQuantization,
    [property: JsonPropertyName("vCacheQuantization")] string? VCacheQuantization,
    [property: JsonPropertyName("offloadRatio")] double? OffloadRatio,
    [property: JsonPropertyName("contextCeiling")] long? ContextCeiling) {
    /// <summary>En az bir ayar dolu mu?</summary>
    public bool HasAnySetting => KCacheQuantization != null || VCacheQuantization != null
        || OffloadRatio != null || ContextCeiling != null;
}

/// <summary>
/// Donanım kapasitesi — K1 eşleme anahtarı.
/// </summary>
public sealed record SetupRecipeHardware (
    [property: JsonPropertyName("totalVramMib")] int? TotalVramMib,
    [property: JsonPropertyName("systemRamMib")] long? SystemRamMib,
    [property: JsonPropertyName("gpuName")] string? GpuName = null,
    [property: JsonPropertyName("driverVersion")] string? DriverVersion = null,
    [property: JsonPropertyName("engineVersion")] string? EngineVersion = null);

/// <summary>
/// Yükleme ayarının kanıtı olan koşu referansı.
/// </summary>
public sealed record SetupRecipeEvidence (
    [property: JsonPropertyName("runId")] string? RunId);

/// <summary>
/// Örnekleme ayarları ve kaynakları.
/// </summary>
public sealed record SetupRecipeSampling (
    [property: JsonPropertyName("temperature")] double Temperature,
    [property: JsonPropertyName("topK")] int TopK,
    [property: JsonPropertyName("topP")] double TopP,
    [property: JsonPropertyName("repeatPenalty")] double RepeatPenalty,
    [property: JsonPropertyName("repeatLastN")] int RepeatLastN,
    [property: JsonPropertyName("thermalSpread")] double? ThermalSpread,
    [property: JsonPropertyName("ruleOrder")] IReadOnlyList<SamplingRule> RuleOrder,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("minP")] double? MinP = null,
    [property: JsonPropertyName("note")] string? Note = null) {
    /// <summary>
    /// Varsayılandan farklı bir örnekleme ayarı var mı?
    /// </summary>
    public bool HasAnySetting => Temperature != 0 || TopK != 0 || TopP != 1 || RepeatPenalty != 1
        || RepeatLastN != 0 || ThermalSpread != null;
}
