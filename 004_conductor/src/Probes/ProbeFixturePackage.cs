using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Sabitlenmis olcum fiksturunun dagitim paketi: <c>probe-fixtures/manifest.json</c> ve yanindaki
/// icerik dosyalari. Manifestteki hash ile dosya eslesmeyince paket reddedilir; kendi icinde
/// tutarsiz paket de reddedilir (ayni senaryoda ayni turden iki fikstur, senaryo turu olmayan
/// senaryo, ayni senaryonun iki kez gecmesi).
/// </summary>
public static class ProbeFixturePackage
{
    /// <summary>Paket dizininin adi.</summary>
    public const string DirectoryName = "probe-fixtures";

    /// <summary>Manifest dosyasinin adi.</summary>
    public const string ManifestFileName = "manifest.json";

    /// <summary>Desteklenen manifest bicimi. Baska surum manifest reddedilir.</summary>
    public const int ManifestVersion = 1;

    /// <summary>Gomulu paketin yolu — <c>AppContext.BaseDirectory</c> altinda.</summary>
    public static string DefaultDir => Path.Combine(AppContext.BaseDirectory, DirectoryName);

    /// <summary>Verilen paket dizini icin manifestin yolu.</summary>
    public static string ManifestPath(string packageDir) => Path.Combine(packageDir, ManifestFileName);

    /// <summary>
    /// Paketin kimligi — manifestin icerik hash'i; manifest degisirse kimlik de degisir.
    /// </summary>
    public static string PackageId(byte[] manifest) => ProbeFixtureHash.Of(manifest);

    /// <summary>
    /// Paketi okur: manifest + dosyalar, her fiksture hash dogrulamasi. <b>Tumu ya da hic</b>
    /// — bir dosya eksik/tutarsizsa TUM paket reddedilir (<see cref="ProbeFixturePackageException"/>).
    /// </summary>
    public static IReadOnlyList<ProbeScenarioContent> Read(string packageDir, byte[] manifest)
    {
        ManifestDto dto;
        try
        {
            dto = JsonSerializer.Deserialize<ManifestDto>(manifest, Json)
                ?? throw new ProbeFixturePackageException("manifest bos");
        }
        catch (JsonException e)
        {
            throw new ProbeFixturePackageException($"manifest cozulemedi: {e.Message}");
        }

        if (dto.ManifestVersion != ManifestVersion)
        {
            throw new ProbeFixturePackageException(
                $"manifest surumu {dto.ManifestVersion} desteklenmiyor (beklenen {ManifestVersion})");
        }
        if ((dto.Scenarios?.Count ?? 0) <= 0)
            throw new ProbeFixturePackageException("manifest senaryo tasimiyor");

        var root = Path.GetFullPath(packageDir);
        var seenScenarios = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<ProbeScenarioContent>();
        foreach (var s in dto.Scenarios!)
        {
            if (string.IsNullOrWhiteSpace(s.ScenarioId))
                throw new ProbeFixturePackageException("senaryo id'si bos");
            var scenarioId = s.ScenarioId.Trim();
            if (!seenScenarios.Add(scenarioId))
            {
                throw new ProbeFixturePackageException(
                    $"{scenarioId}: senaryo manifestte birden fazla kez geciyor");
            }

            var fixtures = (s.Fixtures ?? [])
                .Select(f => ReadFixture(root, scenarioId, f))
                .ToList();
            var duplicate = fixtures.GroupBy(f => f.Kind, StringComparer.Ordinal)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicate is not null)
            {
                throw new ProbeFixturePackageException(
                    $"{scenarioId}: '{duplicate.Key}' turu birden fazla kez geciyor");
            }
            if (fixtures.All(f => f.Kind != ProbeFixtureKinds.Scenario))
            {
                throw new ProbeFixturePackageException($"{scenarioId}: '{ProbeFixtureKinds.Scenario}' turu yok");
            }
            result.Add(new ProbeScenarioContent(scenarioId, fixtures));
        }
        return result;
    }

    private static ProbeFixtureContent ReadFixture(string root, string scenarioId, FixtureDto f)
    {
        var kind = f.Kind?.Trim() ?? "";
        if (!ProbeFixtureKinds.All.Contains(kind, StringComparer.Ordinal))
        {
            throw new ProbeFixturePackageException(
                $"{scenarioId}: bilinmeyen tur '{kind}' (kume: {string.Join(", ", ProbeFixtureKinds.All)})");
        }
        if (string.IsNullOrWhiteSpace(f.File))
            throw new ProbeFixturePackageException($"{scenarioId}/{kind}: dosya yolu bos");
        // Kod tabani fiksturu baseline referansi olmadan gecerli sayilmaz.
        if (kind == ProbeFixtureKinds.Codebase && string.IsNullOrWhiteSpace(f.BaselineRef))
        {
            throw new ProbeFixturePackageException(
                $"{scenarioId}/{kind}: baselineRef zorunlu");
        }
        var full = Path.GetFullPath(Path.Combine(root, f.File!));
        // Dosya paket dizininin altinda kalmali: mutlak yol ya da ".." koku terk edemez.
        if (Path.IsPathRooted(f.File!) || !ProbeDiskReads.IsUnderAny(full, [root]))
            throw new ProbeFixturePackageException($"{scenarioId}/{kind}: '{f.File}' paket dizininin disinda");

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(full);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ProbeFixturePackageException($"{scenarioId}/{kind}: '{f.File}' okunamadi: {e.Message}");
        }

        // Kimlik icerikten hesaplanir ve manifestteki hash ile karsilastirilir.
        var content = new ProbeFixtureContent(kind, Path.GetFileName(full), f.BaselineRef?.Trim(), bytes);
        if (!string.Equals(content.Id, f.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ProbeFixturePackageException(
                $"{scenarioId}/{kind}: '{f.File}' icerik hash'i manifestle uyusmuyor (manifest {f.Sha256}, dosya {content.Id})");
        }
        return content;
    }

    // Web varsayilanlari: camelCase adlar, buyuk/kucuk harfe duyarsiz eslesme.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class ManifestDto
    {
        public int ManifestVersion { get; init; }
        public List<ScenarioDto>? Scenarios { get; init; }
    }

    private sealed class ScenarioDto
    {
        public string? ScenarioId { get; init; }
        public List<FixtureDto>? Fixtures { get; init; }
    }

    private sealed class FixtureDto
    {
        public string? Kind { get; init; }
        public string? File { get; init; }
        public string? Sha256 { get; init; }
        public string? BaselineRef { get; init; }
    }
}

/// <summary>
/// Paket/manifest dogrulanamadi (eksik, okunamaz, icerik hash'i tutmuyor, paket dizini disina cikan yol).
/// </summary>
public sealed class ProbeFixturePackageException(string message) : Exception(message);
