/*
 * Migration step that deletes every secret-store entry whose key starts with the coordinator PAT
 * prefix, and records in the ledger which credentials must be revoked by hand. Run reads the
 * store, derives project ids from the key suffixes, and builds revocation parts from the
 * coordinator slot's last delivery. It then marks the step deferred, deletes, and re-reads the
 * store to confirm. Failed and migrated outcomes are written to the ledger. The skipped outcome is
 * only returned.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Provisioning;

namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Koordinator PAT anahtarlarini secret deposundan kaldiran gecis adimi. Silinen anahtarlar icin
/// panelden iptal edilmesi gereken kimlikler kayda yazilir; ham PAT degeri kayda konmaz.</summary>
public static class CoordinatorPatRetirement
{
    public const string KeyPrefix = "conductor.coordinator.pat.";

    /// <summary>Step cekirdegi. </summary>
    public static SecretMigrationResult Run(
        ISecretStore store,
        IStoreMigrationLedger ledger,
        ICredentialSlotStore slots)
    {
        const string Step = "coordinator-pat-retirement";

        var reading = store.Read();
        // An unreadable store fails the step without changing anything, so the keys remain for a
        // later run.
        if (reading.State == SecretStoreState.Unreadable)
            return Fail(ledger, Step, CodedText.Of(
                "store.migration.coordinator.pat.store.unreadable",
                "secret deposu okunamadi (" + reading.Reason + "); koordinator PAT anahtarlari yerinde birakildi",
                ("reason", reading.Reason), ("reasonCode", reading.ReasonCode)),
                []);

        var keys = reading.Document.Values.Keys
            .Where(k => k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (keys.Count == 0)
            return new(Step, "skipped", "koordinator PAT anahtari yok", [], []);

        // Ids are the key suffixes lowercased, deduplicated and sorted, and keys with blank values
        // are still deleted but name no project. For example, 'conductor.coordinator.pat.Alpha'
        // and 'conductor.coordinator.pat.alpha' both give 'alpha'.
        List<string> ids = [.. keys
            .Where(k => !string.IsNullOrWhiteSpace(reading.Document.Values[k]))
            .Select(k => k[KeyPrefix.Length..].ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)];

        var delivered = slots.FindSlot("coordinator")?.Delivered;
        var revocations = RevocationParts(ids, delivered);
        var detail = RevocationList(revocations);

        // Silme tek yazimla yapilir; geri okumada hala PAT anahtari kalirsa adim basarisiz sayilir.
        ledger.Set(Step, "deferred", CodedText.Of(
            "store.migration.coordinator.pat.pending", "silme bekliyor; " + detail), revocations);

        // All matched keys are nulled in a single update. If this update or the readback below
        // does not succeed, the deferred entry written just before already holds the revocation
        // list.
        store.Update(d => keys.Aggregate(d, (doc, key) => doc.WithValue(key, null)));
        if (store.Load().Values.Keys.Any(k => k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)))
            return Fail(ledger, Step, CodedText.Of(
                "store.migration.coordinator.pat.readback.remaining",
                "koordinator PAT anahtarlari silindikten sonra geri okumada duruyor; " + detail), revocations);

        var migrated = CodedText.Of(
            "store.migration.coordinator.pat.migrated",
            $"{keys.Count} koordinator PAT anahtari silindi; {detail}", ("count", keys.Count));
        ledger.Set(Step, "migrated", migrated, revocations);
        // The returned result carries only the text, while the revocation parts are kept in the
        // ledger entry.
        return new(Step, "migrated", migrated.Text, [], []);
    }

    /// <summary>Iptal listesinin metni; parcalar <c>; </c> ile birlestirilir.</summary>
    internal static string RevocationList(IReadOnlyList<CodedPart> revocations)
        => string.Join("; ", revocations.Select(p => p.Text));

    /// <summary>Panelden iptal edilecek kimlikler: once son teslim kaydindaki KeyId, sonra KeyId'si bilinmeyen
    /// projeler.</summary>
    internal static IReadOnlyList<CodedPart> RevocationParts(
        IReadOnlyList<string> projects, DeliveredCredential? delivered)
    {
        List<CodedPart> parts = [];
        // Projects listed in the last delivery are covered by its KeyId, matched
        // case-insensitively; without a KeyId, no project counts as covered.
        var byKeyId = delivered is { KeyId.Length: > 0 }
            ? projects.Intersect(delivered.Projects, StringComparer.OrdinalIgnoreCase).ToList()
            : [];
        // The KeyId part is added whenever a KeyId exists, even if none of its projects had a
        // stored key.
        if (delivered is { KeyId: { Length: > 0 } id })
            parts.Add(CodedText.Of(
                "store.migration.coordinator.pat.revoke.key",
                $"panelden iptal edilecek KeyId: {delivered.KeyId} (son akis teslimi, projeler " +
                $"[{string.Join(", ", delivered.Projects)}], bitis {delivered.ExpiresAt:O})",
                ("keyId", delivered.KeyId), ("projects", delivered.Projects.ToArray()),
                ("expiresAt", delivered.ExpiresAt)).Part("revocations"));

        // The remaining projects have no known KeyId. For example, ids [a, b] with delivery
        // projects [A] leave [b].
        var unknown = projects.Except(byKeyId, StringComparer.OrdinalIgnoreCase).ToList();
        if (unknown.Count > 0)
            parts.Add(CodedText.Of(
                "store.migration.coordinator.pat.revoke.unknown",
                "KeyId'si Conductor'da olmayan PAT'ler (elle yazilmis): [" + string.Join(", ", unknown) +
                "] -- panelden koordinator profilli PAT'leri iptal edin",
                ("projects", unknown.ToArray())).Part("revocations"));
        if (parts.Count == 0) // her durumda en az bir aciklama
            parts.Add(CodedText.Of("store.migration.coordinator.pat.revoke.none",
                "iptal edilecek kimlik yok").Part("revocations"));

        return parts;
    }

    /// <summary>Basarisiz adimi kayda yazar ve sonucu dondurur.</summary>
    private static SecretMigrationResult Fail(
        IStoreMigrationLedger ledger, string step, CodedText detail, IReadOnlyList<CodedPart> revocations)
    {
        // The ledger records the failure with whatever revocations are known so far, but the
        // returned result drops them.
        ledger.Set(step, "failed", detail, revocations);
        return new(step, "failed", detail.Text, [], []);
    }
}
