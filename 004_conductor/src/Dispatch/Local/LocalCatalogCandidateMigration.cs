/*
 * Backfills candidate flags in the local model candidate store for every model pinned in the probe
 * register that is not yet flagged, and records the outcome under one ledger key. Run checks the
 * ledger first and skips if the entry is already migrated, and it writes migrated even when
 * nothing was missing. A failure writes a failed entry instead, so a later call runs again.
 * Pending reads only the ledger and returns null only once the entry is migrated.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// Geri doldurma: katalogda pinli olup aday deposunda henuz aday isareti tasimayan local
/// modellere aday isareti konur. Gecis bir kez kosar; sonucu gecis defterinde tutulur.
/// </summary>
public static class LocalCatalogCandidateMigration
{
    /// <summary>Gecisi kosar; defter zaten "migrated" ise atlar.</summary>
    public static MigrationStep Run(IProbeRegisterStore registerStore, ILocalModelCandidateStore candidateStore, IStoreMigrationLedger ledger)
    {
        var migrated = ledger.Find("local-catalog-candidates");
        // Any status other than migrated, including failed, lets the migration run again.
        if (migrated?.Status == "migrated")
            return new MigrationStep("local-catalog-candidates", MigrationStatus.Skipped);

        List<string> missing;
        try
        {
            // Both sets compare case-insensitively; with pins A, b, C and an approved B, missing
            // becomes A and C.
            var approved = candidateStore.ListAll().Where(c => c.Candidate).Select(c => c.ModelKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            missing = LocalModelDiscoveryProvider.PinsByModel(registerStore).Keys
                .Where(k => !approved.Contains(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            // Flags are set one key at a time, so a throw mid-loop leaves earlier keys already
            // set; a rerun recomputes the missing list from the store.
            foreach (var key in missing) candidateStore.Set(key, true, null);
        }
        catch (Exception ex)
        {
            var fail = CodedText.Of("store.migration.local.catalog.candidates.failed", $"local katalog aday gecisi basarisiz ({ex.Message}); katalog guncellenmez, sonraki acilis yeniden dener", ("reason", ex.Message));
            // Needs is true, and the failed ledger status keeps Pending reporting the reason until
            // a later run succeeds.
            ledger.Set("local-catalog-candidates", "failed", fail);
            return new MigrationStep("local-catalog-candidates", MigrationStatus.Failed, Detail: fail.Text, Needs: true) { DetailCoded = fail };
        }

        if (missing.Count == 0)
        {
            var emptyDetail = CodedText.Of("store.migration.local.catalog.candidates.none", "aday isareti konacak pinli model yok");
            // An empty result is still stored as migrated so the check does not repeat, but the
            // step reports Skipped.
            ledger.Set("local-catalog-candidates", "migrated", emptyDetail);
            return new MigrationStep("local-catalog-candidates", MigrationStatus.Skipped, Detail: emptyDetail.Text) { DetailCoded = emptyDetail };
        }

        // Each model becomes its own coded part, and the sorted order keeps the detail stable
        // between runs.
        var parts = missing.Select(k => CodedText.Of("store.migration.local.catalog.candidates.model", k, ("model", k)).Part("models")).ToList();
        var detail = CodedText.Of("store.migration.local.catalog.candidates.migrated", $"{missing.Count} pinli modele aday isareti kondu: {string.Join(", ", missing)}", ("count", missing.Count));
        ledger.Set("local-catalog-candidates", "migrated", detail, parts);
        return new MigrationStep("local-catalog-candidates", MigrationStatus.Migrated, Count: missing.Count, Detail: detail.Text, Needs: true) { DetailCoded = detail, DetailParts = parts };
    }

    /// <summary>Acilis kontrolu: yalnizca defteri okur. Gecis tamamlanmadiysa nedenini,
    /// tamamlandiysa null dondurur.</summary>
    public static string? Pending(IStoreMigrationLedger ledger)
    {
        var state = ledger.Find("local-catalog-candidates");
        // Only an entry with status migrated yields null; a missing entry and any other status
        // both return a reason text.
        return state switch
        {
            null => "local katalog aday gecisi henuz kosmadi; katalog guncellenmez",
            _ when state.Status is "migrated" => null,
            _ => $"local katalog aday gecisi tamamlanmadi ({state.Status}: {state.Detail}); katalog guncellenmez",
        };
    }
}
