/*
 * Seeds the probe fixture package from disk into a store and records each outcome in the migration
 * ledger under the "probe-fixtures" key. Run reads the manifest bytes and derives a package id
 * from them. It compares that id with the "package" parameter of the previous ledger entry, so an
 * unchanged package is not seeded again. Successful seeds store that parameter; errors go through
 * Failed.
 */
using System.Data.Common;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Sabitlenmis olcum fikstur paketini (<c>probe-fixtures/manifest.json</c> ve yanindaki icerik
/// dosyalari) depoya tohumlar ve sonucu migration defterine yazar.
/// </summary>
public static class ProbeFixtureSeeding
{
    /// <summary>
    /// Paket bulunamazsa (<see cref="FileNotFoundException"/>, <see cref="DirectoryNotFoundException"/>)
    /// tohumlama ertelenir; daha once basariyla tohumlandiysa defter kaydi korunur. Manifest
    /// okununca <b>paket kimligi</b> (manifestin hash'i) hesaplanir: defterdeki basarili tohum
    /// ayni kimligi tasiyorsa adim atlanir. Manifest hatali/eksikse ya da depo yazilamazsa
    /// adim <c>failed</c> olarak kaydedilir.
    /// </summary>
    public static MigrationStep Run(IProbeFixtureStore store, IStoreMigrationLedger ledger, string packageDir)
    {
        // The previous entry is read first because both the deferred branch and the skip check
        // depend on it.
        var previous = ledger.Find("probe-fixtures");
        var manifestPath = ProbeFixturePackage.ManifestPath(packageDir);
        byte[] manifest;
        try
        {
            manifest = File.ReadAllBytes(manifestPath);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            var missing = Errors.CodedText.Of("store.migration.probe.fixtures.package.missing",
                $"olcum fikstur paketi yok ({manifestPath}); tohumlama ertelendi, depodaki surumler gecerli",
                ("path", manifestPath));
            // A migrated entry is left untouched, so the package id it holds still drives the skip
            // check once the package reappears.
            if (previous is not { Status: "migrated" })
                ledger.Set("probe-fixtures", "deferred", missing, null);
            return new MigrationStep("probe-fixtures", MigrationStatus.Deferred, null, 0, missing.Text, true)
            {
                DetailCoded = missing,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Other read errors, such as denied access, count as failures rather than deferrals.
            return Failed(ledger, manifestPath, $"manifest okunamadi: {e.Message}");
        }

        var package = ProbeFixturePackage.PackageId(manifest);
        // Both conditions must hold: a failed or deferred entry always reseeds, and a changed
        // manifest yields a new id.
        if (previous is { Status: "migrated" } && SeededPackage(previous) == package)
            return new MigrationStep("probe-fixtures", MigrationStatus.Skipped, null, 0, null, false);

        IReadOnlyList<ProbeScenarioContent> fixtures;
        ProbeFixtureSeedResult result;
        try
        {
            // Reading and seeding share one try, so a malformed package and a database error both
            // end in Failed.
            fixtures = ProbeFixturePackage.Read(packageDir, manifest);
            result = store.Seed(package, fixtures);
        }
        catch (Exception e) when (e is ProbeFixturePackageException or DbException)
        {
            return Failed(ledger, manifestPath, e.Message);
        }

        var detail = Errors.CodedText.Of("store.migration.probe.fixtures.migrated",
            $"olcum fikstur paketi {package} tohumlandi: {result.AddedVersions} yeni senaryo surumu, {result.AddedFixtures} yeni fikstur",
            ("package", package), ("versions", result.AddedVersions), ("fixtures", result.AddedFixtures));
        // The "package" parameter stored here is what SeededPackage reads on the next run.
        ledger.Set("probe-fixtures", "migrated", detail, null);
        return new MigrationStep("probe-fixtures", MigrationStatus.Migrated, null, result.AddedVersions, detail.Text, false)
        {
            DetailCoded = detail,
        };
    }

    /// <summary>
    /// This yields null when there are no parameters or no "package" key, so the comparison in Run
    /// fails and the package is seeded again.
    /// </summary>
    private static string? SeededPackage(StoreMigrationState state) =>
        state.DetailParams is { } p && p.TryGetValue("package", out var package) ? package?.ToString() : null;

    private static MigrationStep Failed(IStoreMigrationLedger ledger, string manifestPath, string reason)
    {
        var detail = Errors.CodedText.Of("store.migration.probe.fixtures.failed",
            $"olcum fikstur paketi reddedildi ({manifestPath}): {reason}; hicbir surum yazilmadi, sonraki acilis yeniden dener",
            ("path", manifestPath), ("reason", reason));
        // This overwrites any earlier entry, including a migrated one, so later runs reseed until
        // one succeeds.
        ledger.Set("probe-fixtures", "failed", detail, null);
        return new MigrationStep("probe-fixtures", MigrationStatus.Failed, null, 0, detail.Text, true)
        {
            DetailCoded = detail,
        };
    }
}
