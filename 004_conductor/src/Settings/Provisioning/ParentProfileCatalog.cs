/*
 * Reads the gateway's PAT profile list and reduces it to the slugs of active parent profiles that
 * can issue children, grouped by actor role. ReadAsync first checks that a gateway PAT secret
 * exists, then asks the client for profiles. A missing PAT or an accepted exception becomes a
 * result with null Roles and a cause instead of a thrown error. ResolvableParentRoles merges those
 * catalog roles with roles taken from stored mappings and turns an unreadable catalog into an
 * explicit gap.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Gateway PAT katalogundan, cocuk PAT uretebilen aktif parent profillerinin role gore slug listesi.</summary>
public sealed record ParentProfileCatalogRead(
    IReadOnlyDictionary<string, IReadOnlyList<string>>? Roles,
    string Failure,
    ParentProfileCatalogFailure? Cause)
{
    public bool Readable => Roles is not null;
    /// <summary>
    /// A profile is kept only if its status is "active" and its kind is "parent" (both
    /// case-insensitive), it can issue children, its ActorRole is not blank, and its slug is not
    /// "agent-runtime-host". Roles " Dev" and "dev" merge under key "dev", and their slugs are
    /// deduplicated and sorted ordinally. Empty input gives an empty but readable dictionary.
    /// </summary>
    public static ParentProfileCatalogRead Of(IEnumerable<IdentityPatProfile> profiles) =>
        new(profiles
            .Where(p => string.Equals(p.Status, "active", StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Kind, "parent", StringComparison.OrdinalIgnoreCase)
                && p.CanIssueChildren && !string.IsNullOrWhiteSpace(p.ActorRole)
                && !string.Equals(p.Slug, "agent-runtime-host", StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.ActorRole.Trim().ToLowerInvariant(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<string>)g.Select(p => p.Slug).Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal).ToList(),
                StringComparer.Ordinal),
            Failure: null!, null);
    public static ParentProfileCatalogRead Unreadable(string failure) => new(null, failure, ParentProfileCatalogFailure.Identity);
    public static ParentProfileCatalogRead NoGateway() => new(null, ParentProfileCatalog.GatewayMissing, ParentProfileCatalogFailure.GatewayMissing);
    /// <summary>
    /// Normalizes the role the same way as the keys. An unknown role and an unreadable catalog both
    /// yield an empty list, so check Readable to tell them apart.
    /// </summary>
    public IReadOnlyList<string> Candidates(string role) =>
        Roles is not null && Roles.TryGetValue(role.Trim().ToLowerInvariant(), out var c) ? c : [];
}

public sealed class ParentProfileCatalog : IParentProfileCatalog
{
    public const string GatewayMissing = "gateway PAT'i ayarli degil";
    private readonly IPatProfileCatalogClient client;
    private readonly ConductorSecrets secrets;
    public ParentProfileCatalog(IPatProfileCatalogClient client, ConductorSecrets secrets)
    { this.client = client; this.secrets = secrets; }

    public async Task<ParentProfileCatalogRead> ReadAsync(CancellationToken cancellationToken)
    {
        // Checked before any HTTP call, so a missing PAT gets its own cause rather than an
        // identity failure.
        if (string.IsNullOrWhiteSpace(secrets.Get(SecretKeys.GatewayPat)))
            return ParentProfileCatalogRead.NoGateway();
        try
        {
            var profiles = await client.ListProfilesAsync(cancellationToken); return ParentProfileCatalogRead.Of(profiles);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, cancellationToken))
        {
            // Only exceptions accepted by ExpectedFailures.IsExpected reach this line, and all
            // others propagate. The message is passed through SecretRedaction before it is stored.
            return ParentProfileCatalogRead.Unreadable(SecretRedaction.Apply(ex.Message));
        }
    }
}

/// <summary>Çözülebilir parent rolleri: kaydedilmiş eşlemelerden + katalogdan gelen her parent rolü. Katalog okunamazsa boş yerine açık gap olur.</summary>
public static class ResolvableParentRoles
{
    public const string AllCatalogRoles = "*";
    private const string CatalogGapPrefix = "catalog:";
    /// <summary>
    /// Mapping keys for which ParentRole returns null are dropped. A null or unreadable catalog
    /// adds no roles.
    /// </summary>
    public static IReadOnlyList<string> Of(IEnumerable<CredentialProfileMapping> stored, ParentProfileCatalogRead catalog)
        => stored.Select(m => CredentialProfileMap.ParentRole(m.Key)).OfType<string>()
            .Concat(catalog?.Roles?.Keys ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

    public static string CatalogGapKey(string project) => CatalogGapPrefix + project;
    /// <summary>
    /// The "catalog:" prefix lets a slot key be recognised as a catalog gap.
    /// </summary>
    public static bool IsCatalogGapKey(string slot) => slot.StartsWith(CatalogGapPrefix, StringComparison.Ordinal);
    /// <summary>
    /// A null catalog also counts as unreadable here.
    /// </summary>
    public static CredentialText? CatalogGap(ParentProfileCatalogRead catalog) =>
        catalog is { Readable: true } ? null : CredentialProfileMap.UnreadableReason(AllCatalogRoles, catalog);
}
