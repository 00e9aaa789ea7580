using System.Text;
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>
/// Bir senaryoya yuklenecek fiksturlerin plani. Plan, verilen revizyondaki senaryo dosyalarinin
/// kendisinden cikarilir: <c>scenarioId</c>, <c>baselineRef</c>, <c>runCone</c>/<c>buildClosure</c>
/// yollari ve <c>mustNotBeVisible</c> yollari.
/// </summary>
public static class ProbeFixturePlan
{
    public const string ScenariosDir = "client/conductor/probe-suite/Scenarios";

    public static IReadOnlyList<ProbeFixturePlanEntry> Discover(string repoRoot, string revision)
    {
        var files = ProbeFixtureGit.ListTree(repoRoot, revision, "client/conductor/probe-suite/Scenarios/", recursive: false);

        var entries = new List<ProbeFixturePlanEntry>();
        foreach (var blob in files)
        {
            if (blob.Type != "blob") continue;
            if (!blob.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
            var content = ProbeFixtureGit.Bytes(repoRoot, "cat-file", "blob", $"{revision}:{blob.Path}");
            entries.Add(FromScenario(blob.Path, content));
        }

        if (entries.Count == 0)
            throw new ProbeFixturePackException($"{revision}:{ScenariosDir} senaryo dosyasi tasimiyor");

        return [.. entries.OrderBy(static e => e.ScenarioId, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Bir senaryo dosyasini plan girdisine cozer. Cozulemeyen JSON, dosya adiyla uyusmayan
    /// <c>scenarioId</c>, bos <c>baselineRef</c> veya bos yol bir <see cref="ProbeFixturePackException"/> olarak atilir.
    /// </summary>
    public static ProbeFixturePlanEntry FromScenario(string scenarioPath, byte[] content)
    {
        var scenarioId = Path.GetFileNameWithoutExtension(scenarioPath);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(StripBom(content), JsonOptions);
        }
        catch (JsonException error)
        {
            throw new ProbeFixturePackException($"{scenarioPath}: senaryo cozulemedi: {error.Message}");
        }

        using (doc)
        {
            var root = doc.RootElement;

            // Dosya adi ile icindeki scenarioId ayriysa hangisinin tasindigi sessizce kaybolurdu.
            if (root.TryGetProperty("scenarioId", out var idElement)
                && !string.Equals(idElement.GetString(), scenarioId, StringComparison.Ordinal))
                throw new ProbeFixturePackException(
                    $"{scenarioPath}: scenarioId '{idElement.GetString()}' dosya adiyla ('{scenarioId}') ayni degil");

            var criteria = CriteriaDirs.TryGetValue(scenarioId, out var dir)
                ? $"{ScenariosDir}/{dir}"
                : null;

            if (!root.TryGetProperty("baselineRef", out var baselineElement)
                || baselineElement.GetString() is not { } baselineRef)
                return new ProbeFixturePlanEntry(scenarioId, scenarioPath, criteria, null);

            if (string.IsNullOrWhiteSpace(baselineRef))
                throw new ProbeFixturePackException($"{scenarioId}: baselineRef bos");

            var cone = Paths(root, scenarioId, "runCone");
            var closure = Paths(root, scenarioId, "buildClosure");
            var combined = cone.Concat(closure).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (combined.Count == 0)
                throw new ProbeFixturePackException($"{scenarioId}: baselineRef var ama runCone/buildClosure yol tasimiyor");

            var hidden = Paths(root, scenarioId, "mustNotBeVisible");

            return new ProbeFixturePlanEntry(scenarioId, scenarioPath, criteria,
                new ProbeCodebasePlan(baselineRef.Trim(), combined, hidden));
        }
    }

    private static List<string> Paths(JsonElement root, string id, string field)
    {
        if (!root.TryGetProperty(field, out var element))
            return [];
        if (element.ValueKind != JsonValueKind.Array)
            throw new ProbeFixturePackException($"{id}: {field} dizi degil");

        var list = new List<string>();
        var index = 0;
        foreach (var item in element.EnumerateArray())
        {
            var path = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            if (string.IsNullOrWhiteSpace(path))
                throw new ProbeFixturePackException($"{id}: {field}[{index}] bos yol");
            list.Add(NormalizePath(path));
            index++;
        }

        return list;
    }

    public static string NormalizePath(string path)
    {
        var value = path.Trim().Replace('\\', '/');
        while (value.StartsWith("./", StringComparison.Ordinal))
            value = value[2..];
        return value.TrimEnd('/');
    }

    /// <summary>Bir yolun <c>mustNotBeVisible</c> yoluna esit ya da onun altinda olup olmadigini tam dizin sinirinda denetler.</summary>
    public static bool IsUnder(string path, string prefix)
        => string.Equals(path, prefix, StringComparison.Ordinal)
           || path.StartsWith(prefix + "/", StringComparison.Ordinal);

    /// <summary>UTF-8 BOM'u ayristirmadan once ayiklar; aksi halde ilk alan okunamaz gorunurdu.</summary>
    private static ReadOnlyMemory<byte> StripBom(byte[] content)
        => content is [0xEF, 0xBB, 0xBF, ..] ? content.AsMemory(3) : content;

    public static readonly IReadOnlyDictionary<string, string> CriteriaDirs =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["c-code-tasks"] = "c-code-acceptance",
            ["d-review-cli"] = "d-review-cases",
        };

    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}

/// <summary>Paketi uretemeyecek bir plan hatasi.</summary>
public sealed class ProbeFixturePackException : Exception
{
    public ProbeFixturePackException(string message) : base(message)
    {
    }
}

/// <param name="ScenarioId">Senaryo kimligi.</param>
/// <param name="ScenarioPath">Kaynak checkout'taki senaryo dosyasi, repo-bagil, ileri yonelik egik cizgili.</param>
/// <param name="CriteriaPath">Ayni revizyonda bir dizin olarak bulunan kabul kriteri koku, repo-bagil.</param>
/// <param name="Codebase">Kod tabani arsivi plani; <c>baselineRef</c> tasimayan senaryolarda <c>null</c>.</param>
public sealed record ProbeFixturePlanEntry(
    string ScenarioId,
    string ScenarioPath,
    string? CriteriaPath,
    ProbeCodebasePlan? Codebase);

/// <param name="BaselineRef">Senaryodaki <c>baselineRef</c> revizyonu.</param>
/// <param name="ConePaths">Paketlenecek repo-bagil yollar - <c>runCone</c> ve <c>buildClosure</c> yollarinin birlesimi.</param>
/// <param name="Excluded">Arsivde olmamasi gereken repo-bagil yollar (<c>mustNotBeVisible</c>).</param>
public sealed record ProbeCodebasePlan(
    string BaselineRef,
    IReadOnlyList<string> ConePaths,
    IReadOnlyList<string> Excluded);

/// <summary>
/// Bir senaryoya yuklenecek fiksturlerin icerigi.
/// </summary>
public sealed record ProbeFixtureInput(
    string VersionId,
    string ScenarioFileName,
    byte[] Scenario,
    byte[]? Criteria,
    byte[]? Codebase,
    string? BaselineRef);
