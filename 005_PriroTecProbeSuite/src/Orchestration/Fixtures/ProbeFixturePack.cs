/*
 * Reads each planned scenario's fixtures from git revisions, writes them under an output directory
 * and records each file's kind, relative path, SHA-256 and optional baseline ref in a JSON
 * manifest. Run parses the arguments, resolves the revision to one commit, discovers the plan,
 * calls Build, prints per-scenario sizes and skipped paths, and then verifies the written package
 * against the same plan and commit. Build collects every fixture's bytes in memory before
 * WritePackage touches the disk, so a scenario that throws leaves any existing package in place. A
 * ProbeFixturePackException anywhere in Run becomes exit code 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>
/// Kaynak revizyondan fikstur paketini ve manifestini (<c>manifest.json</c>) yazar: paketteki her
/// senaryo icin hangi dosyanin yazildigi, turu ve SHA-256'si manifestte tutulur.
/// </summary>
public static class ProbeFixturePackBuilder
{
    public const string DirectoryName = "probe-fixtures";
    public const string ManifestFileName = "manifest.json";
    public const int ManifestVersion = 1;

    /// <summary>
    /// These strings go into each manifest entry's Kind field and into the per-scenario report.
    /// </summary>
    public const string KindScenario = "scenario";
    public const string KindCriteria = "criteria";
    public const string KindCodebase = "codebase";

    /// <summary>
    /// Plandaki her senaryo icin senaryo dosyasini, kriter dizinini (varsa) ve paketlenen kodtabanini
    /// (varsa) coz ve <paramref name="packageDir"/> altina yaz.
    /// </summary>
    /// <remarks>
    /// Dosyalar calisma agacindan DEGIL kaynak revizyondan
    /// (<see cref="ProbeFixtureGit"/>) okunur.
    /// </remarks>
    public static IReadOnlyList<ProbeFixturePackReport> Build(
        string repoRoot, string packageDir, IReadOnlyList<ProbeFixturePlanEntry> plan, string sourceRevision)
    {
        var scenarios = new List<PackedScenario>();
        var reports = new List<ProbeFixturePackReport>();

        foreach (var entry in plan)
        {
            // The scenario file is always the first fixture and is stored as scenarios/<id>.json,
            // whatever its path in the repository.
            var fixtures = new List<PackedFixture>
            {
                new(KindScenario, $"scenarios/{entry.ScenarioId}.json",
                    ProbeFixtureGit.Bytes(repoRoot, "cat-file", "blob",
                        $"{sourceRevision}:{entry.ScenarioPath}")),
            };

            var criteriaPath = entry.CriteriaPath;
            if (criteriaPath != null)
            {
                // Checks first that the path exists at the source revision, so the error names the
                // scenario and the missing criteria directory.
                if (!ProbeFixtureGit.Succeeds(repoRoot, "cat-file", "-e", $"{sourceRevision}:{criteriaPath}"))
                {
                    throw new ProbeFixturePackException(
                        $"{entry.ScenarioId}: kriter dizini '{criteriaPath}' {sourceRevision}'de yok");
                }
                // Criteria are archived from sourceRevision, but the codebase below is archived
                // from the entry's own BaselineRef, so the two archives can come from different
                // commits.
                fixtures.Add(new PackedFixture(KindCriteria, $"criteria/{entry.ScenarioId}.tar.gz",
                    ProbeFixtureArchive.Create(repoRoot, sourceRevision, [criteriaPath])));
            }

            // Stays empty when the entry has no codebase, so the report prints no skipped lines
            // for it.
            IReadOnlyList<string> skipped = Array.Empty<string>();
            var codebase = entry.Codebase;
            if (codebase != null)
            {
                var cone = ProbeCodebasePaths.Resolve(repoRoot, codebase);
                // Missing some cone paths is tolerated and only reported, but if none exist the
                // pack fails, because the archive would hold nothing.
                if (cone.Present.Count == 0)
                {
                    throw new ProbeFixturePackException(
                        $"{entry.ScenarioId}: cone yollarinin hicbiri baselineRef {codebase.BaselineRef}'te yok " +
                        $"({string.Join(", ", cone.Skipped)})");
                }
                skipped = cone.Skipped;
                fixtures.Add(new PackedFixture(KindCodebase, $"codebase/{entry.ScenarioId}.tar.gz",
                    ProbeFixtureArchive.Create(repoRoot, codebase.BaselineRef, cone.Pathspecs(codebase)),
                    BaselineRef: codebase.BaselineRef));
            }

            scenarios.Add(new PackedScenario(entry.ScenarioId, fixtures));
            // Gives each fixture's size as the length of its in-memory content in bytes.
            reports.Add(new ProbeFixturePackReport(entry.ScenarioId,
                fixtures.Select(f => (f.Kind, f.Content.Length)).ToList(), skipped));
        }

        // Disk is written only here, after every scenario has been resolved.
        WritePackage(packageDir, scenarios);
        return reports;
    }

    /// <summary>Paketi diske yazar ve manifesti uretir. Hedef dizin zaten bir paketse onu siler.</summary>
    public static void WritePackage(string packageDir, IReadOnlyList<PackedScenario> scenarios)
    {
        // Bir paketin uzerine dogrudan karistirmak, arada dusurulmus bir senaryonun eski giysisini birakir.
        if (Directory.Exists(packageDir) && Directory.EnumerateFileSystemEntries(packageDir).Any())
        {
            // A non-empty directory without a manifest is refused rather than deleted, so an --out
            // that points at an unrelated directory loses nothing.
            if (!File.Exists(Path.Combine(packageDir, ManifestFileName)))
            {
                throw new ProbeFixturePackException(
                    $"'{packageDir}' bos degil ve bir fikstur paketi degil ({ManifestFileName} yok); uzerine yazilmaz");
            }
            // The whole previous package is removed and recreated, so it holds only files from
            // this run.
            Directory.Delete(packageDir, recursive: true);
        }
        Directory.CreateDirectory(packageDir);

        var scenarioDtos = new List<ScenarioDto>();
        // An ordinal sort by id keeps the manifest order independent of plan order; within a
        // scenario the fixtures keep their added order of scenario, criteria, codebase.
        foreach (var scenario in scenarios.OrderBy(s => s.ScenarioId, StringComparer.Ordinal))
        {
            var fixtures = new List<FixtureDto>();
            foreach (var fixture in scenario.Fixtures)
                fixtures.Add(Write(packageDir, fixture));
            scenarioDtos.Add(new ScenarioDto(scenario.ScenarioId, fixtures));
        }

        var manifest = new ManifestDto(ManifestVersion, scenarioDtos);
        // The manifest is written last, after every fixture file it lists.
        File.WriteAllBytes(Path.Combine(packageDir, ManifestFileName), JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
    }

    /// <summary>
    /// Lowercase hex of the 32-byte digest, so always 64 characters.
    /// </summary>
    public static string Sha256(byte[] content) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));

    private static FixtureDto Write(string packageDir, PackedFixture fixture)
    {
        // Manifest paths always use '/', which is converted to the platform separator only for the
        // file on disk.
        var target = Path.Combine(packageDir, fixture.File.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, fixture.Content);
        // The hash is taken from the bytes just written, not from a re-read of the file.
        return new FixtureDto(fixture.Kind, fixture.File, Sha256(fixture.Content), fixture.BaselineRef);
    }

    internal static ManifestDto ReadManifest(string packageDir)
    {
        var path = Path.Combine(packageDir, ManifestFileName);
        try
        {
            // A manifest that deserializes to null, such as the JSON literal null, is reported as
            // empty; that exception is not matched by the filter below and passes through
            // unchanged.
            return JsonSerializer.Deserialize<ManifestDto>(File.ReadAllBytes(path), Json)
                   ?? throw new ProbeFixturePackException($"{path}: manifest bos");
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            throw new ProbeFixturePackException($"{path}: manifest okunamadi: {ex.Message}");
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; a null BaselineRef
    /// is left out of the manifest rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    internal sealed record ManifestDto(int ManifestVersion, IReadOnlyList<ScenarioDto> Scenarios);
    internal sealed record ScenarioDto(string ScenarioId, IReadOnlyList<FixtureDto> Fixtures);
    internal sealed record FixtureDto(string Kind, string File, string Sha256, string? BaselineRef);
}

public sealed record ProbeFixturePackReport(
    string ScenarioId,
    IReadOnlyList<(string Kind, int Bytes)> Fixtures,
    IReadOnlyList<string> SkippedPaths);

/// <summary><c>probe fixtures-pack --out &lt;dizin&gt;</c> -- kaynak revizyondan paketi yazar.</summary>
public static class ProbeFixturePackCommand
{
    public static int Run(string[] args)
    {
        string? outDir = null, repo = null, rev = "HEAD";
        // Starts at 1, so args[0] is not parsed as an option.
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                // The guard makes a flag given as the last argument, with no value, fall through
                // to the unknown-argument error; a flag repeated later overrides the earlier
                // value.
                case "--out" when i + 1 < args.Length: outDir = Path.GetFullPath(args[++i]); break;
                case "--repo-root" when i + 1 < args.Length: repo = Path.GetFullPath(args[++i]); break;
                case "--revision" when i + 1 < args.Length: rev = args[++i]; break;
                default: Console.Error.WriteLine("fixtures-pack: bilinmeyen arguman: " + args[i]); return 1;
            }
        }

        if (outDir == null) { Console.Error.WriteLine("fixtures-pack: --out ZORUNLU"); return 1; }
        // Used only when --repo-root was not given.
        repo ??= ProbePaths.FindRepoRoot();
        if (repo == null)
        {
            Console.Error.WriteLine("fixtures-pack: repo koku bulunamadi -- --repo-root verin");
            return 1;
        }

        try
        {
            // The ref is resolved once, so planning, packing and verifying all use the same commit
            // even if the ref moves during the run.
            var sourceRevision = ProbeFixtureGit.ResolveCommit(repo, rev);
            var plan = ProbeFixturePlan.Discover(repo, sourceRevision);
            Console.WriteLine($"fixtures-pack: kaynak {sourceRevision}, {plan.Count} senaryo -> {outDir}");

            foreach (var report in ProbeFixturePackBuilder.Build(repo, outDir, plan, sourceRevision))
            {
                var describe = string.Join(", ", report.Fixtures.Select(f => $"{f.Kind} {f.Bytes} B"));
                Console.WriteLine($"  {report.ScenarioId}: {describe}");
                foreach (var skipped in report.SkippedPaths)
                    Console.WriteLine($"    atlandi (baselineRef'te yok): {skipped}");
            }

            // Verification failures return 1, but the package written above stays on disk.
            var violations = ProbeFixturePackVerifier.Verify(repo, outDir, plan, sourceRevision);
            if (violations.Count > 0)
            {
                Console.Error.WriteLine($"fixtures-pack: paket senaryolarla uyumsuz ({violations.Count} ihlal):");
                foreach (var v in violations) Console.Error.WriteLine("  " + v);
                return 1;
            }

            Console.WriteLine("fixtures-pack: dogrulandi");
            return 0;
        }
        catch (ProbeFixturePackException ex)
        {
            Console.Error.WriteLine("fixtures-pack: " + ex.Message);
            return 1;
        }
    }
}
