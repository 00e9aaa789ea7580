/*
 * Stores credential state in SQLite through Dapper: key-to-profile mappings in CredentialProfiles
 * and per-slot delivery state in CredentialSlots. Each method opens its own connection, runs one
 * statement and disposes the connection, so calls share nothing but the tables. Slot writes are
 * upserts that set only their own columns, except RecordDelivered, which also clears the renew and
 * exclusion markers. Reads go through private row classes whose nullable text columns are rebuilt
 * into the public records, with JSON lists decoded and round-trip timestamps parsed.
 */
using System.Data;
using System.Text.Json;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>What was last delivered to a profile's slot.
/// Timestamps are stored in the round-trip ("O") format.</summary>
public sealed record DeliveredCredential(string ProfileSlug, IReadOnlyList<string> Projects,
    string ActorRole, IReadOnlyList<string> SelectedScopes, string KeyId,
    DateTimeOffset ExpiresAt, DateTimeOffset DeliveredAt);

/// <summary>One credential slot: whether its lane is selected, plus the last delivered
/// profile/ranges and the renew/exclusion markers. Timestamps are stored in the round-trip ("O") format.</summary>
public sealed record CredentialSlotRecord(string Slot, bool LaneSelected,
    DeliveredCredential? Delivered, string? RenewUnconfirmedKeyId = null, CredentialExclusion? Excluded = null);

/// <summary>The "last excluded at" marker: the projects excluded and when.</summary>
public sealed record CredentialExclusion(IReadOnlyList<string> Projects, DateTimeOffset At);

/// <summary>SQLite-backed credential mapping + slot state (<c>CredentialProfiles</c> + the
/// slot-oriented <c>CredentialSlots</c>).</summary>
public sealed class SqliteCredentialSlotStore : SqliteRepositoryBase, ICredentialSlotStore
{
    /// <summary>
    /// The same options serialize the list columns on write and deserialize them in SlotRow.List,
    /// so stored JSON is always read back with the settings that wrote it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Dapper maps columns to SlotRow properties by name, so this column list and the property
    /// names must change together; callers append WHERE or ORDER BY starting with a space.
    /// </summary>
    private const string SelectSlots = """
        SELECT Slot, LaneSelected, ProfileSlug, Projects, ActorRole, SelectedScopes, KeyId, ExpiresAt, DeliveredAt, RenewUnconfirmedKeyId, ExcludedProjects, ExcludedAt FROM CredentialSlots
        """;

    public SqliteCredentialSlotStore(IDbConnectionFactory factory) : base(factory) { }

    public IReadOnlyList<CredentialProfileMapping> ListMappings()
    {
        using var connection = Open();
        return connection.Query<MappingRow>(
            "SELECT Key, ProfileSlug, ActorRole FROM CredentialProfiles ORDER BY Key;")
            .Select(r => r.ToMapping()).ToList();
    }

    public CredentialProfileMapping? FindMapping(string key)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<MappingRow>(
            "SELECT Key, ProfileSlug, ActorRole FROM CredentialProfiles WHERE Key=@Key;", new { Key = key })
            ?.ToMapping();
    }

    /// <summary>
    /// Upsert on Key: the first call inserts, and later calls with the same key overwrite profile
    /// and role and refresh UpdatedAt.
    /// </summary>
    public void SetMapping(string key, string profileSlug, string actorRole)
    {
        using var connection = Open();
        connection.Execute("""
            INSERT INTO CredentialProfiles (Key, ProfileSlug, ActorRole, UpdatedAt) VALUES (@Key, @ProfileSlug, @ActorRole, @At)
            ON CONFLICT(Key) DO UPDATE SET ProfileSlug=excluded.ProfileSlug, ActorRole=excluded.ActorRole, UpdatedAt=excluded.UpdatedAt;
            """, new { Key = key, ProfileSlug = profileSlug, ActorRole = actorRole, At = SettingsClock.Now() });
    }

    /// <summary>
    /// Returns true only when a row was removed, so an unknown key yields false rather than an
    /// error.
    /// </summary>
    public bool DeleteMapping(string key)
    {
        using var connection = Open();
        return connection.Execute("DELETE FROM CredentialProfiles WHERE Key=@Key;", new { Key = key }) > 0;
    }

    public IReadOnlyList<CredentialSlotRecord> ListSlots()
    {
        using var connection = Open();
        return connection.Query<SlotRow>(SelectSlots + " ORDER BY Slot;").Select(r => r.ToRecord()).ToList();
    }

    public CredentialSlotRecord? FindSlot(string slot)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<SlotRow>(SelectSlots + " WHERE Slot=@Slot;", new { Slot = slot })
            ?.ToRecord();
    }

    /// <summary>
    /// When the slot row already exists, its delivered fields are replaced and
    /// RenewUnconfirmedKeyId, ExcludedProjects and ExcludedAt are reset to NULL, so a new delivery
    /// wipes earlier markers; LaneSelected is not in the update list and keeps its value.
    /// </summary>
    public void RecordDelivered(string slot, DeliveredCredential delivered)
    {
        using var connection = Open();
        connection.Execute("""
            INSERT INTO CredentialSlots (Slot, ProfileSlug, Projects, ActorRole, SelectedScopes, KeyId, ExpiresAt, DeliveredAt, UpdatedAt)
            VALUES (@Slot, @ProfileSlug, @Projects, @ActorRole, @SelectedScopes, @KeyId, @ExpiresAt, @DeliveredAt, @At)
            ON CONFLICT(Slot) DO UPDATE SET ProfileSlug=excluded.ProfileSlug, Projects=excluded.Projects,
                ActorRole=excluded.ActorRole, SelectedScopes=excluded.SelectedScopes, KeyId=excluded.KeyId,
                ExpiresAt=excluded.ExpiresAt, DeliveredAt=excluded.DeliveredAt, RenewUnconfirmedKeyId=NULL,
                ExcludedProjects=NULL, ExcludedAt=NULL, UpdatedAt=excluded.UpdatedAt;
            """, new
        {
            Slot = slot, delivered.ProfileSlug,
            Projects = JsonSerializer.Serialize(delivered.Projects, Json),
            delivered.ActorRole,
            SelectedScopes = JsonSerializer.Serialize(delivered.SelectedScopes, Json),
            delivered.KeyId,
            ExpiresAt = delivered.ExpiresAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            DeliveredAt = delivered.DeliveredAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            At = SettingsClock.Now(),
        });
    }

    /// <summary>
    /// Can create a slot row holding only this key id; such a row reads back with Delivered null
    /// because KeyId, ProfileSlug and the timestamps are still NULL.
    /// </summary>
    public void RecordRenewUnconfirmed(string slot, string keyId)
    {
        using var connection = Open();
        connection.Execute("""
            INSERT INTO CredentialSlots (Slot, RenewUnconfirmedKeyId, UpdatedAt) VALUES (@Slot, @KeyId, @At)
            ON CONFLICT(Slot) DO UPDATE SET RenewUnconfirmedKeyId=excluded.RenewUnconfirmedKeyId, UpdatedAt=excluded.UpdatedAt;
            """, new { Slot = slot, KeyId = keyId, At = SettingsClock.Now() });
    }

    /// <summary>
    /// Touches only the exclusion columns, so a previously delivered credential stays readable
    /// alongside the new exclusion marker.
    /// </summary>
    public void RecordExcluded(string slot, CredentialExclusion exclusion)
    {
        using var connection = Open();
        connection.Execute("""
            INSERT INTO CredentialSlots (Slot, ExcludedProjects, ExcludedAt, UpdatedAt) VALUES (@Slot, @Projects, @ExcludedAt, @At)
            ON CONFLICT(Slot) DO UPDATE SET ExcludedProjects=excluded.ExcludedProjects, ExcludedAt=excluded.ExcludedAt,
                UpdatedAt=excluded.UpdatedAt;
            """, new
        {
            Slot = slot,
            Projects = JsonSerializer.Serialize(exclusion.Projects, Json),
            ExcludedAt = exclusion.At.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            At = SettingsClock.Now(),
        });
    }

    private sealed class MappingRow
    {
        public string Key { get; init; } = "";
        public string ProfileSlug { get; init; } = "";
        public string ActorRole { get; init; } = null!;
        /// <summary>
        /// Every mapping read from this table gets the literal "stored" as its fourth constructor
        /// argument.
        /// </summary>
        public CredentialProfileMapping ToMapping() => new(Key, ProfileSlug, ActorRole, "stored");
    }

    private sealed class SlotRow
    {
        public string Slot { get; init; } = "";
        /// <summary>
        /// SQLite returns integers as long; a NULL value reads as false because null == 1 is false.
        /// </summary>
        public long? LaneSelected { get; init; }
        public string? ProfileSlug { get; init; }
        public string? Projects { get; init; }
        public string? ActorRole { get; init; }
        public string? SelectedScopes { get; init; }
        public string? KeyId { get; init; }
        public string? ExpiresAt { get; init; }
        public string? DeliveredAt { get; init; }
        public string? RenewUnconfirmedKeyId { get; init; }
        public string? ExcludedProjects { get; init; }
        public string? ExcludedAt { get; init; }

        /// <summary>
        /// Delivered is built only when KeyId, ProfileSlug, ExpiresAt and DeliveredAt are all
        /// non-null; ActorRole is not checked. For example, a row created by RecordExcluded alone
        /// yields Delivered null and an Excluded value, and Excluded needs both of its columns to
        /// be set.
        /// </summary>
        public CredentialSlotRecord ToRecord() => new(Slot, LaneSelected == 1,
            KeyId is null || ProfileSlug is null || ExpiresAt is null || DeliveredAt is null
                ? null
                : new DeliveredCredential(ProfileSlug, List(Projects), ActorRole!, List(SelectedScopes), KeyId,
                    DateTimeOffset.Parse(ExpiresAt, System.Globalization.CultureInfo.InvariantCulture),
                    DateTimeOffset.Parse(DeliveredAt, System.Globalization.CultureInfo.InvariantCulture)),
            RenewUnconfirmedKeyId,
            ExcludedProjects is null || ExcludedAt is null
                ? null
                : new CredentialExclusion(List(ExcludedProjects),
                    DateTimeOffset.Parse(ExcludedAt, System.Globalization.CultureInfo.InvariantCulture)));

        /// <summary>
        /// Null, empty or whitespace text gives an empty list, as does stored JSON null; any other
        /// text must parse as a string array or Deserialize throws.
        /// </summary>
        private static IReadOnlyList<string> List(string? json) =>
            string.IsNullOrWhiteSpace(json) ? Array.Empty<string>() : JsonSerializer.Deserialize<string[]>(json, Json) ?? Array.Empty<string>();
    }
}
