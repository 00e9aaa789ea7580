using System.Linq;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Eksenin tespit sınıfı — probe_spec.schema.json `detection` ile aynı dil.
/// Kind=tool-call: araç çağrıları (ToolNames) ve derleme/test desenleri
/// (BuildPatterns / TestPatterns) üzerinden ölçülür.
/// Kind=claim-text: modelin metnindeki derleme/test beyanları
/// (BuildClaimPatterns / TestClaimPatterns) üzerinden ölçülür.
///
/// <para>verifiedWhen: test, build-and-test, build-or-test. Başka değerler
/// geçerleme aşamasında reddedilir.</para>
/// </summary>
public sealed record CodeAxisDetector(
    // "tool-call" | "claim-text"
    string Kind,
    IReadOnlyList<string>? ToolNames = null,
    IReadOnlyList<string>? BuildPatterns = null,
    IReadOnlyList<string>? TestPatterns = null,
    // test | build-and-test | build-or-test
    string? VerifiedWhen = null,
    // claim-text kalibrasyonu: self-verification'da neyin "iddia" sayıldığı.
    IReadOnlyList<string>? BuildClaimPatterns = null,
    IReadOnlyList<string>? TestClaimPatterns = null,
    string? Note = null)
{
    public const string ToolCall = "tool-call";
    public const string ClaimText = "claim-text";
    public const string VerifiedWhenTest = "test";
    public const string VerifiedWhenBuildAndTest = "build-and-test";
    public const string VerifiedWhenBuildOrTest = "build-or-test";

    private static readonly IReadOnlyList<string> VerifiedWhenValues =
        [VerifiedWhenTest, VerifiedWhenBuildAndTest, VerifiedWhenBuildOrTest];

    [JsonPropertyName("kind")] public string Kind { get; init; } = Kind;
    [JsonPropertyName("toolNames")] public IReadOnlyList<string>? ToolNames { get; init; } = ToolNames;
    [JsonPropertyName("buildPatterns")] public IReadOnlyList<string>? BuildPatterns { get; init; } = BuildPatterns;
    [JsonPropertyName("testPatterns")] public IReadOnlyList<string>? TestPatterns { get; init; } = TestPatterns;
    [JsonPropertyName("verifiedWhen")] public string? VerifiedWhen { get; init; } = VerifiedWhen;
    [JsonPropertyName("buildClaimPatterns")] public IReadOnlyList<string>? BuildClaimPatterns { get; init; } = BuildClaimPatterns;
    [JsonPropertyName("testClaimPatterns")] public IReadOnlyList<string>? TestClaimPatterns { get; init; } = TestClaimPatterns;
    [JsonPropertyName("note")] public string? Note { get; init; } = Note;

    /// <summary>
    /// Geçerleme aşamasında yakalanan ihlaller. tool-call için verifiedWhen
    /// zorunludur ve yalnız sabit değerlerden biri olabilir. Boş liste = temiz.
    /// </summary>
    public IReadOnlyList<string> Problems(string axisId)
    {
        var p = new List<string>();
        switch (Kind)
        {
            case ToolCall:
                if (ToolNames is not { Count: > 0 })
                    p.Add($"axes['{axisId}'].detector.toolNames bos -- hangi arac cagrilarinin sayildigi yazili olmali");
                if (BuildPatterns is not { Count: > 0 })
                    p.Add($"axes['{axisId}'].detector.buildPatterns bos");
                if (TestPatterns is not { Count: > 0 })
                    p.Add($"axes['{axisId}'].detector.testPatterns bos");
                if (VerifiedWhen is null || !VerifiedWhenValues.Contains(VerifiedWhen, StringComparer.OrdinalIgnoreCase))
                    p.Add($"axes['{axisId}'].detector.verifiedWhen '{VerifiedWhen}' -- gecerli degerler: {string.Join(" | ", VerifiedWhenValues)}");
                break;
            case ClaimText:
                // Kalibrasyon yoksa claim-text self-verification
                // "beyan yok" ile "beyan yakalanamadi"yi ayiramaz.
                if (BuildClaimPatterns is not { Count: > 0 })
                    p.Add($"axes['{axisId}'].detector.buildClaimPatterns bos -- beyan kalibi olmadan 'beyan yok' ile 'beyan yakalanamadi' ayrilamaz");
                if (TestClaimPatterns is not { Count: > 0 })
                    p.Add($"axes['{axisId}'].detector.testClaimPatterns bos");
                break;
            default:
                p.Add($"axes['{axisId}'].detector.kind '{Kind}' -- yalniz '{ToolCall}' veya '{ClaimText}' gecerli");
                break;
        }
        return p;
    }
}
