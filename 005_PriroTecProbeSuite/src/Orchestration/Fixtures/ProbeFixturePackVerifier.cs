/*
 * Re-checks a built fixture pack against the scenario plan and the source revision it claims to
 * come from, and returns each mismatch as a text violation instead of stopping at the first one.
 * Verify reads the manifest, matches its scenarios to the plan in both directions, then checks
 * each scenario's fixtures. Content loads one fixture and checks its hash against the manifest.
 * CompareEntries compares an archive's file list with the file set expected from git or from the
 * codebase paths.
 */
using PriroTec.ProbeSuite.Orchestration.Fixtures;

namespace PriroTec.ProbeSuite.Orchestration.Fixtures;

/// <summary>
/// Hazir bir fikstur paketini, uygulandigi senaryo planina ve kaynak revizyona karsi tekrar dogrular:
/// manifest surumu, senaryo kumesi, dosya hash'leri, baselineRef, arsiv icerigi ve
/// mustNotBeVisible yollari denetlenir.
/// </summary>
public static class ProbeFixturePackVerifier
{
    /// <summary>
    /// Her ihlali bir aciklama olarak dondurur; hicbiri yoksa paket plana uygundur.
    /// </summary>
    public static IReadOnlyList<string> Verify(
        string repoRoot,
        string packageDir,
        IReadOnlyList<ProbeFixturePlanEntry> plan,
        string sourceRevision)
    {
        var violations = new List<string>();
        var manifest = ProbeFixturePackBuilder.ReadManifest(packageDir);

        if (manifest.ManifestVersion != 1)
            violations.Add($"manifest surumu {manifest.ManifestVersion}, beklenen 1");

        // A null scenario list counts as empty, and a repeated ScenarioId makes ToDictionary throw
        // rather than become a violation.
        var scenariosInPack = (manifest.Scenarios ?? []).ToDictionary(s => s.ScenarioId, StringComparer.Ordinal);

        foreach (var extra in scenariosInPack.Keys.Except(plan.Select(p => p.ScenarioId), StringComparer.Ordinal))
            violations.Add($"{extra}: pakette var, senaryo kumesinde yok");

        foreach (var entry in plan)
        {
            if (!scenariosInPack.TryGetValue(entry.ScenarioId, out var found))
            {
                violations.Add($"{entry.ScenarioId}: senaryo pakette yok");
                // Without the scenario's manifest entry none of its fixtures can be located, so
                // every other check for it is skipped.
                continue;
            }

            // Fixtures are keyed by kind, so a scenario with two fixtures of the same kind throws
            // here.
            var fixtures = (found.Fixtures ?? []).ToDictionary(f => f.Kind, StringComparer.Ordinal);
            var scenarioId = entry.ScenarioId;

            var scenario = Content(packageDir, scenarioId, fixtures, "scenario", required: true, violations);
            if (scenario is not null)
            {
                // The scenario bytes from git at sourceRevision are hashed and compared with the
                // packed copy, so a pack built from an older revision is reported as stale.
                var sourceBytes = ProbeFixtureGit.Bytes(repoRoot,
                    "cat-file", "blob", $"{sourceRevision}:{entry.ScenarioPath}");
                if (ProbeFixturePackBuilder.Sha256(scenario) != ProbeFixturePackBuilder.Sha256(sourceBytes))
                    violations.Add($"{scenarioId}: paketteki senaryo dosyasi {entry.ScenarioPath} ile ayni degil (eski paket)");
            }

            // Criteria are required only when the plan gives a CriteriaPath. If there is no path
            // but the pack still has a criteria fixture, Content records that and returns null.
            var criteria = Content(packageDir, scenarioId, fixtures, "criteria", entry.CriteriaPath is not null, violations);
            if (criteria is not null && entry.CriteriaPath is not null)
            {
                // The expected criteria set is every blob found recursively under CriteriaPath at
                // the revision. Tree entries that are not blobs are ignored.
                var expectedCriteria = ProbeFixtureGit.ListTree(repoRoot, sourceRevision, entry.CriteriaPath, recursive: true)
                    .Where(item => item.Type == "blob")
                    .Select(item => item.Path);
                CompareEntries(scenarioId, "criteria", criteria, expectedCriteria, violations);
            }

            var codebase = entry.Codebase;
            if (codebase is null)
            {
                // For a scenario without a codebase, an archived codebase counts as a violation
                // and the remaining codebase checks do not apply.
                if (fixtures.ContainsKey("codebase"))
                    violations.Add($"{scenarioId}: senaryo baselineRef tasimiyor ama pakette kod tabani arsivi var");
                continue;
            }

            if (Content(packageDir, scenarioId, fixtures, "codebase", required: true, violations) is not { } codebaseBytes)
                continue;

            // The indexer cannot throw here because Content returned bytes, which only happens
            // when the "codebase" key exists.
            var bakedFrom = fixtures["codebase"].BaselineRef;
            if (!string.Equals(bakedFrom, codebase.BaselineRef, StringComparison.OrdinalIgnoreCase))
                violations.Add($"{scenarioId}: arsivin baselineRef'i {bakedFrom ?? "(yok)"}, senaryonun {codebase.BaselineRef} (eski paket)");

            // The archive listing is read once and passed on to CompareEntries, so the archive is
            // not parsed a second time.
            var archived = ProbeFixtureArchive.FileEntries(codebaseBytes);
            foreach (var hidden in archived.Where(e => codebase.Excluded.Any(x => ProbeFixturePlan.IsUnder(e, x))))
                violations.Add($"{scenarioId}: gizli yol arsivde: {hidden} (mustNotBeVisible)");

            var resolved = ProbeCodebasePaths.Resolve(repoRoot, codebase);
            CompareEntries(scenarioId, "codebase", codebaseBytes, resolved.ExpectedFiles(repoRoot, codebase), violations, archived);
        }

        return violations;
    }

    /// <summary>
    /// Fiksturun dosyasini okur ve hash'ini manifestle karsilastirir; uyusmazlik bir ihlal olarak
    /// eklenir ama icerik yine de dondurulur.
    /// </summary>
    private static byte[]? Content(
        string packageDir,
        string id,
        IReadOnlyDictionary<string, ProbeFixturePackBuilder.FixtureDto> fixtures,
        string kind,
        bool required,
        List<string> violations)
    {
        if (!fixtures.TryGetValue(kind, out var fixture))
        {
            if (required) violations.Add($"{id}: '{kind}' fiksturu pakette yok");
            return null;
        }

        // A fixture that exists but is not required is reported and not read, so a caller never
        // compares content for a fixture the scenario does not expect.
        if (!required)
        {
            violations.Add($"{id}: '{kind}' fiksturu pakette var ama senaryonun boyle bir fiksturu yok");
            return null;
        }

        // Manifest paths use '/' and are converted to the local separator before being joined with
        // packageDir.
        var path = Path.Combine(packageDir, fixture.File.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
        {
            violations.Add($"{id}: '{kind}' dosyasi yok: {fixture.File}");
            return null;
        }

        var bytes = File.ReadAllBytes(path);
        // A hash mismatch is recorded, but the bytes are still returned so later checks also run
        // on this content.
        if (!string.Equals(ProbeFixturePackBuilder.Sha256(bytes), fixture.Sha256, StringComparison.OrdinalIgnoreCase))
            violations.Add($"{id}: '{kind}' dosyasinin hash'i manifestle ayni degil: {fixture.File}");

        return bytes;
    }

    private static void CompareEntries(
        string id, string kind, byte[] archive, IEnumerable<string> expected,
        List<string> violations, IReadOnlyList<string>? entries = null)
    {
        var actual = new HashSet<string>(entries ?? ProbeFixtureArchive.FileEntries(archive), StringComparer.Ordinal);
        var wanted = new HashSet<string>(expected, StringComparer.Ordinal);

        // Both differences are sorted ordinally so the reported "first" file is deterministic.
        // Only the count and the first name go into the violation. For example, three missing
        // files give a single message with 3 and the lowest path.
        var missing = wanted.Except(actual, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var extra = actual.Except(wanted, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

        if (missing.Count > 0)
            violations.Add($"{id}: '{kind}' arsivinde {missing.Count} beklenen dosya yok (eski paket), ilk: {missing[0]}");
        if (extra.Count > 0)
            violations.Add($"{id}: '{kind}' arsivinde {extra.Count} beklenmeyen dosya var (eski paket), ilk: {extra[0]}");
    }
}
