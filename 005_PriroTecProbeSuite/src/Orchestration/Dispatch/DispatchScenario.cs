using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Dispatch;

/// <summary>
/// Kolun <b>surumlu veri kaydi</b>: senaryo, LM Studio'ya atilan calisma parametreleri ve
/// kolun <b>basari kriteri</b>.
/// </summary>
public sealed record DispatchScenario
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("probe")] public required string Probe { get; init; }
    [JsonPropertyName("suiteVersion")] public required string SuiteVersion { get; init; }
    [JsonPropertyName("systemPromptSource")] public required string SystemPromptSource { get; init; }
    [JsonPropertyName("runParameters")] public DispatchRunParameters? RunParameters { get; init; }
    [JsonPropertyName("certification")] public required P1Certification Certification { get; init; }
    [JsonPropertyName("tasks")] public required List<P1Task> Tasks { get; init; }

    /// <summary>Sampling parametreleri yok sayilir; su an yalniz <see cref="DispatchRunParameters.ContextLength"/> taninir.</summary>
    [JsonIgnore] public bool SamplingIgnored => true;

    /// <summary>Varsayilan yol: yayimlanan Scenarios dizini, kurulan diskte.</summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "Scenarios", "p1-dispatcher.json");

    public static DispatchScenario Load(string? path = null)
    {
        var file = path ?? DefaultPath;
        if (!File.Exists(file))
            throw new FileNotFoundException($"A kolu senaryo dosyasi bulunamadi: {file}", file);

        var scenario = JsonSerializer.Deserialize<DispatchScenario>(File.ReadAllText(file), JsonOptions)
            ?? throw new ProbeInputException($"A kolu senaryosu okunamadi: {file}");

        // Bos gorev kumesi sonuc degil, bozulma.
        if (scenario.Tasks.Count == 0)
            throw new ProbeInputException($"{file}: gorev kumesi BOS.");

        return scenario;
    }
}

/// <summary>Kolun LM Studio'ya yolladigi calisma parametreleri. Bkz. <see cref="DispatchScenario.SamplingIgnored"/>.</summary>
public sealed record DispatchRunParameters
{
    [JsonPropertyName("contextLength")] public long? ContextLength { get; init; }
}

/// <summary>
/// Kolun basari kriteri.
/// </summary>
public sealed record P1Certification
{
    /// <summary>Karari veren metrigin adi.</summary>
    [JsonPropertyName("metric")] public required string Metric { get; init; }
    [JsonPropertyName("minPassCount")] public required int MinPassCount { get; init; }
    [JsonPropertyName("escalateFalseNegativeMax")] public required int EscalateFalseNegativeMax { get; init; }
    [JsonPropertyName("outcomes")] public required IReadOnlyList<string> Outcomes { get; init; }
    [JsonPropertyName("text")] public required string Text { get; init; }
}
