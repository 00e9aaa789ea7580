/*
 * Builds the local discovery result from candidate models: labels and candidate keys come from the
 * candidate store, pins come from the probe register, and live state comes from a single LM Studio
 * catalog fetch. Each candidate key becomes one DiscoveredModel whose tags begin with its pins and
 * the content tag; availability, live tags and capabilities are added only when the catalog was
 * measured. The catalog keys are recorded in the snapshot store only when measured. The result is
 * Unmeasured if a migration is pending or the catalog was not measured, otherwise Measured, and
 * the verdict list is attached in every case.
 */
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;
using PriroTec.LmStudio;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// Kaynak: kullanicinin aday olarak isaretledigi local modeller. Pin'ler probe_register'dan
/// turetilir, canli durum LM Studio katalogundan eklenir; katalog olculmediyse
/// sonuc <see cref="DiscoveryOutcome.Unmeasured"/> olur.
/// </summary>
public sealed class LocalModelDiscoveryProvider : IModelDiscoveryProvider
{
    public const string CatalogKey = "local";
    public const string CandidateSource = "candidate";
    public const string ContentTag = "content";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IProbeRegisterStore _registerStore;
    private readonly ILocalModelCandidateStore _candidateStore;
    private readonly IStoreMigrationLedger _migrationLedger;
    private readonly ILmStudioCatalogSnapshotStore _catalogSnapshot;
    private readonly ILogger<LocalModelDiscoveryProvider>? _logger;

    public LocalModelDiscoveryProvider(
        IHttpClientFactory httpClientFactory,
        IProbeRegisterStore registerStore,
        ILocalModelCandidateStore candidateStore,
        IStoreMigrationLedger migrationLedger,
        ILmStudioCatalogSnapshotStore catalogSnapshot,
        ILogger<LocalModelDiscoveryProvider>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _registerStore = registerStore;
        _candidateStore = candidateStore;
        _migrationLedger = migrationLedger;
        _catalogSnapshot = catalogSnapshot;
        _logger = logger;
    }

    public string Runner => CatalogKey;

    public bool SourceAuthoritative => true;

    /// <summary>
    /// Pins are derived separately for each exact-case key group and only pinned verdicts are kept,
    /// so entries under "Qwen" and "qwen" are derived independently and then concatenated. The
    /// merged entry keeps whichever casing was grouped first. The case-insensitive dictionary lets
    /// candidate keys match in any casing, and an empty register yields an empty dictionary.
    /// </summary>
    internal static Dictionary<string, List<RoleVerdict>> PinsByModel(IProbeRegisterStore registerStore) =>
        registerStore.ListAll()
            .GroupBy(c => c.ModelKey, StringComparer.Ordinal)
            .Select(g => (Key: g.Key, Pins: RolePinDeriver.Derive([.. g]).Where(v => v.Pinned).ToList()))
            .Where(x => x.Pins.Count > 0)
            // Pin'ler anahtar basina turetilir (GET /probes/roles gibi); harf farkli anahtarlar tek girdide birlesir.
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.SelectMany(x => x.Pins).ToList(), StringComparer.OrdinalIgnoreCase);

    public async Task<DiscoveryOutcome> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var candidates = _candidateStore.ListAll();
        // The first non-blank label for a key wins in store order, whether or not that entry is
        // marked as a candidate.
        var labelByKey = candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.Label))
            .GroupBy(c => c.ModelKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.First().Label!,
                StringComparer.OrdinalIgnoreCase);
        // Only entries marked as candidates become outputs; deduplicating and sorting
        // case-insensitively gives a stable output order and one verdict per key.
        var keys = candidates
            .Where(c => c.Candidate)
            .Select(c => c.ModelKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var pinsByKey = PinsByModel(_registerStore);

        // Live overlay: canli = o an yuklenmis/indirilmis.
        // Katalog olculmediyse katman acilmaz.
        var catalog = await LmStudioAvailabilityOverlay
            .FetchCatalogAsync(_httpClientFactory, cancellationToken);
        var live = catalog.Models;

        // Recording only measured catalogs means an unreachable catalog's empty key set never
        // reaches the snapshot store.
        if (catalog.IsMeasured)
            _catalogSnapshot.Record(live.Keys);
        else
            _logger?.LogWarning("Local katalog availability OLCULMEDI: {Reason}", catalog.Unreachable);

        var verdicts = new List<PriroTec.Conductor.Dispatch.Discovery.DiscoveredModel>();
        foreach (var key in keys)
        {
            var tags = new List<string>();
            // Ordinal Distinct collapses identical pin tags, for example when merged case variants
            // both pin the same role, topology and reasoning.
            if (pinsByKey.TryGetValue(key, out var pins))
            {
                // Pin'i olan modeller: pin:role@topology/reasoning.
                tags.AddRange(pins
                    .Select(v => $"pin:{v.Role}@{v.Topology}/{v.Reasoning}")
                    .Distinct(StringComparer.Ordinal));
            }
            // The content tag is added to every model, after any pin tags and before any live
            // tags.
            tags.Add(ContentTag);

            // With an unmeasured catalog, availability stays null and capabilities stay empty
            // rather than claiming the model is missing.
            string? availability = null;
            var capabilities = new List<string>();
            if (catalog.IsMeasured)
            {
                if (live.TryGetValue(key, out var info))
                {
                    // A catalog entry that is loaded maps to "available"; one that is listed but
                    // not loaded maps to "present".
                    availability = info.Loaded ? "available" : "present";
                    tags.AddRange(LmStudioAvailabilityOverlay.LiveTags(info));
                    capabilities = LmStudioAvailabilityOverlay.LiveCapabilities(info);
                }
                else
                {
                    // Aday listede var ama canlida yok: LM Studio tek varyant kalinca
                    // @quant son ekini dusurmus olabilir. Sessizlik yerine teshis.
                    availability = "missing";
                    // Even when a matching live key is found, the model stays "missing"; the live
                    // key is only surfaced as a stale-key tag and a warning.
                    var liveKey = LmStudioAvailabilityOverlay.FindKeyByBase(live.Keys, key);
                    if (liveKey is not null)
                    {
                        tags.Add("stale-key:" + liveKey);
                        _logger?.LogWarning(
                            "BAYAT local katalog key'i: '{Key}' LM Studio katalogda yok, ayni model '{LiveKey}' olarak listeleniyor (LM Studio tek varyant kalinca @quant son ekini duser). Pin key'i olculdugu haliyle kalir; aday isareti ise '{LiveKey}' anahtarina verilmeli.",
                            key, liveKey, liveKey);
                    }
                    else
                    {
                        _logger?.LogWarning(
                            "Local katalog modeli LM Studio'da yok: '{Key}' (indirilmemis olabilir).",
                            key);
                    }
                }
            }

            // The display name falls back to the raw key when no label exists.
            var canonicalName = labelByKey.TryGetValue(key, out var lb) ? lb : key;
            verdicts.Add(new PriroTec.Conductor.Dispatch.Discovery.DiscoveredModel(
                key,
                canonicalName,
                CandidateSource,
                tags,
                capabilities,
                availability,
                true));
        }

        // The migration gate is checked before catalog measurement, so a pending migration reason
        // takes precedence even over a measured catalog.
        var migrationGate = LocalCatalogCandidateMigration.Pending(_migrationLedger);
        if (migrationGate is not null)
        {
            _logger?.LogWarning("Local katalog guncellenmedi: {Reason}", migrationGate);
            return DiscoveryOutcome.Unmeasured(migrationGate, verdicts);
        }
        // Unreachable is expected to carry the reason whenever IsMeasured is false.
        if (!catalog.IsMeasured)
            return DiscoveryOutcome.Unmeasured(catalog.Unreachable!, verdicts);
        return DiscoveryOutcome.Measured(verdicts);
    }
}
