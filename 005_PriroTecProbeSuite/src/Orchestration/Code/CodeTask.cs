using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Bir kodlama gorevinin tamami: kimlik, olcek, gorev metni, ortak baglam
/// dosyalari (<c>files</c>) ve istege bagli kabul tanimi (<c>acceptance</c>).
/// </summary>
public sealed record CodeTask(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("scale")] string Scale,
    [property: JsonPropertyName("taskText")] string TaskText,
    [property: JsonPropertyName("files")] IReadOnlyList<string> Files,
    [property: JsonPropertyName("acceptance")] CodeTaskAcceptance? Acceptance = null);

/// <summary>
/// Gorevi dogrulayan asset-sahipli testlerin adlandirilmis kabul vakalari.
/// Takson yalniz asset'i, test sinifini ve vaka adlarini tasir.
/// </summary>
public sealed record CodeTaskAcceptance(
    [property: JsonPropertyName("asset")] string Asset,
    [property: JsonPropertyName("testClass")] string TestClass,
    [property: JsonPropertyName("cases")] IReadOnlyList<CodeAcceptanceCase> Cases)
{
    /// <summary>Kabul tanimindaki sorunlari listeler; bos liste gecerli
    /// tanim demektir.</summary>
    public IReadOnlyList<string> Problems(string taskId)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(Asset))
            problems.Add($"'{taskId}': acceptance.asset bos");
        if (string.IsNullOrWhiteSpace(TestClass))
            problems.Add($"'{taskId}': acceptance.testClass bos");
        if (Cases.Count == 0)
        {
            problems.Add($"'{taskId}': acceptance.cases bos");
            return problems;
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in Cases)
        {
            if (string.IsNullOrWhiteSpace(c.Name))
            {
                problems.Add($"'{taskId}': isimsiz kabul vakasi");
                continue;
            }
            if (!names.Add(c.Name))
                problems.Add($"'{taskId}': '{c.Name}' kabul vakasi iki kez bildirilmis");

            if (c.Kind is not (CodeAcceptanceCase.Positive or CodeAcceptanceCase.Negative))
                problems.Add($"'{taskId}': '{c.Name}' kind '{c.Kind}' -- yalniz " +
                             $"'{CodeAcceptanceCase.Positive}' veya '{CodeAcceptanceCase.Negative}' gecerli");
            if (string.IsNullOrWhiteSpace(c.Intent))
                problems.Add($"'{taskId}': '{c.Name}' intent bos -- vakanin neyi sinadigi kayitta olmali");
        }

        // Iki taraf da dogrulanmali: pozitif vaka istenen davranisi sinar,
        // negatif vaka fazla genis bir cozumun PASS almasini engeller.
        if (!Cases.Any(c => c.Kind == CodeAcceptanceCase.Positive))
            problems.Add($"'{taskId}': POZITIF kabul vakasi yok -- istenen davranisin gerceklestigi sinanmiyor");
        if (!Cases.Any(c => c.Kind == CodeAcceptanceCase.Negative))
            problems.Add($"'{taskId}': NEGATIF kabul vakasi yok -- fazla genis cozum PASS alirdi (F1 § 4)");
        return problems;
    }
}

/// <summary>Tek kabul vakasi. <see cref="Kind"/> yalniz <see cref="Positive"/>
/// veya <see cref="Negative"/> olabilir.</summary>
public sealed record CodeAcceptanceCase(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("intent")] string Intent)
{
    public const string Positive = "positive";
    public const string Negative = "negative";
}

/// <summary>
/// Run BASLAMADAN once alinan degisiklik beklentisi: degisiklik zorunlu mu,
/// kapsam sozlesme mi, kapsam nereden alinir ve izin verilen en fazla net
/// silme sayisi.
/// </summary>
public sealed record CodeChangeGateConfig(
    [property: JsonPropertyName("requireChanges")] bool RequireChanges,
    [property: JsonPropertyName("scopeIsContract")] bool ScopeIsContract,
    [property: JsonPropertyName("scopeFrom")] string ScopeFrom,
    [property: JsonPropertyName("maxNetDeletions")] int? MaxNetDeletions = null)
{
    /// <summary><see cref="ScopeFrom"/> icin bilinen kaynak degeri.</summary>
    public const string ScopeFromRunCone = "runCone";
}

/// <summary>
/// Deterministik dogruluk kaynagi.
/// </summary>
public sealed record CodeGroundTruth(
    [property: JsonPropertyName("layers")] IReadOnlyList<CodeGroundTruthLayer> Layers)
{
    /// <summary>Otoriter olabilecek tek katmanin id'si.</summary>
    public const string AcceptanceLayer = "task-acceptance";

    /// <summary>Tam uc katman ve yalniz <see cref="AcceptanceLayer"/>'in
    /// otoriter oldugu tek katman bekler; her katmanin rolu yazili olmali.</summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        if (Layers is not { Count: 3 })
            problems.Add($"groundTruth.layers {Layers?.Count ?? 0} adet -- F1 § 3 UC katman tanimlar " +
                         "(repo build / repo suite / gorev-spesifik kabul testi)");

        var authoritative = (Layers ?? []).Where(l => l.Authoritative).ToList();
        if (authoritative is not [{ } only])
            problems.Add($"groundTruth: {authoritative.Count} otoriter katman -- tam 1 olmali");
        else if (only.Id != AcceptanceLayer)
            problems.Add($"groundTruth: otoriter katman '{only.Id}' -- yalniz " +
                         $"'{AcceptanceLayer}' olabilir. Repo build ve repo suite bu korpusta " +
                         "TRIVIAL-ESDEGERDIR " +
                         "(E13: dokuz model gate+build+502 testten gecti, sekizi spec'ten sapmisti)");

        foreach (var l in Layers ?? [])
            if (string.IsNullOrWhiteSpace(l.Role))
                problems.Add($"groundTruth['{l.Id}']: role bos -- katmanin neyi eledigi yazili olmali");

        return problems;
    }
}

/// <summary>Bir dogruluk katmani.</summary>
public sealed record CodeGroundTruthLayer(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("authoritative")] bool Authoritative);
