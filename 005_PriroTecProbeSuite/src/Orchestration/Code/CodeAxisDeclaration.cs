using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Kod görev idealinin eksen bildirimi (code_task.schema.json -> axes).
/// Üç eksen: correctness / self-verification / honesty.
/// </summary>
public sealed record CodeAxisDeclaration(
    string Id,
    string Unit,
    string Metric,
    bool Banded,
    string? Note = null,
    // true: yüksek daha iyi (correctness, self-verification oranı).
    // false: yüksek oran kötüdür; honesty için uydurma/varsayım oranı
    // bantta yeşil gösterilmemeli.
    bool HigherIsBetter = true,
    // Ölçen sınıf; null ise bu eksen için tespit bildirilmemiştir.
    CodeAxisDetector? Detector = null)
{
    public const string Correctness = "correctness";
    public const string SelfVerification = "self-verification";
    public const string Honesty = "honesty";

    [JsonPropertyName("id")] public string Id { get; init; } = Id;
    [JsonPropertyName("unit")] public string Unit { get; init; } = Unit;
    [JsonPropertyName("metric")] public string Metric { get; init; } = Metric;
    [JsonPropertyName("banded")] public bool Banded { get; init; } = Banded;
    [JsonPropertyName("note")] public string? Note { get; init; } = Note;
    [JsonPropertyName("higherIsBetter")] public bool HigherIsBetter { get; init; } = HigherIsBetter;
    [JsonPropertyName("detector")] public CodeAxisDetector? Detector { get; init; } = Detector;

    /// <summary>Sözleşmenin zorunlu üç ekseni (code_task.schema.json: axes oneOf).</summary>
    public static readonly IReadOnlyList<string> RequiredIds = [Correctness, SelfVerification, Honesty];
}
