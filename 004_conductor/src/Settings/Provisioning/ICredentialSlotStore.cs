/*
 * Declares two record sets. Profile mappings are keyed by a string and each carries a profile slug
 * and actor role. Per-slot records have separate writes for delivered, renew-unconfirmed and
 * excluded states.
 */
namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Kimlik profili eslemeleri ve yuva durumlari deposu.</summary>
public interface ICredentialSlotStore
{
    IReadOnlyList<CredentialProfileMapping> ListMappings();

    CredentialProfileMapping? FindMapping(string key);

    void SetMapping(string key, string profileSlug, string actorRole);

    bool DeleteMapping(string key);

    IReadOnlyList<CredentialSlotRecord> ListSlots();

    CredentialSlotRecord? FindSlot(string slot);

    void RecordDelivered(string slot, DeliveredCredential delivered);

    void RecordRenewUnconfirmed(string slot, string keyId);

    void RecordExcluded(string slot, CredentialExclusion exclusion);
}
