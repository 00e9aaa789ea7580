/*
 * Stores lane-tree records in SQLite under a key made from the normalized, lower-cased worktree
 * path. LaneTrees holds the full records. LaneKeys holds repair backfill rows that carry only
 * path, key id and time; Find and List read them as a fallback, and Record and Remove delete them
 * for the same key. RevokedKeys holds revocation tombstones by key id, written alongside the
 * LaneTrees update and read by FindKeyRevokedAt whether or not a lane tree row exists. Timestamps
 * are written as UTC round-trip strings with the invariant culture and parsed back the same way.
 */
using System.Data;
using System.Globalization;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>ILaneTreeStore SQLite impl — <c>LaneTrees</c> kayıtları.
/// Çok deyimli yazımlar (Record, MarkKeyRevoked, Remove) tek transaction içinde çalışır.</summary>
public sealed class SqliteLaneTreeStore : SqliteRepositoryBase, ILaneTreeStore
{
    public SqliteLaneTreeStore(IDbConnectionFactory factory) : base(factory) { }

    public void Record(LaneTreeRecord record)
    {
        var key = Key(record.WorktreePath);
        // A path whose normalized key is empty is not recorded.
        if (key.Length == 0)
        {
            return;
        }
        // The upsert and the backfill delete share one transaction, so the backfill row disappears
        // only if the full record is stored.
        InTransaction((db, tx) =>
        {
            // On conflict every column is replaced and KeyRevokedAt is reset to NULL, so
            // re-recording a worktree clears its row-level revocation while any RevokedKeys
            // tombstone stays. The expiry is stored only when record.KeyId is non-null. Excluded
            // skills are normalized and joined with commas, so a list a, b becomes "a,b", which
            // Row.Stamp later splits on commas.
            db.Execute(@"INSERT INTO LaneTrees (WorktreeKey, WorktreePath, Project, App, Module, Lane, KeyId, KeyExpiresAt, PreparedAt,
    PreparedCommit, StampRole, StampWorkType, StampScope, StampStack, StampTier, StampExcludedSkills)
VALUES (@Key, @Path, @Project, @App, @Module, @Lane, @KeyId, @Expires, @At,
    @Commit, @Role, @WorkType, @Scope, @Stack, @Tier, @ExcludedSkills)
ON CONFLICT(WorktreeKey) DO UPDATE SET
    WorktreePath=excluded.WorktreePath, Project=excluded.Project, App=excluded.App,
    Module=excluded.Module, Lane=excluded.Lane, KeyId=excluded.KeyId, KeyRevokedAt=NULL,
    KeyExpiresAt=excluded.KeyExpiresAt, PreparedAt=excluded.PreparedAt,
    PreparedCommit=excluded.PreparedCommit, StampRole=excluded.StampRole,
    StampWorkType=excluded.StampWorkType, StampScope=excluded.StampScope,
    StampStack=excluded.StampStack, StampTier=excluded.StampTier,
    StampExcludedSkills=excluded.StampExcludedSkills;",
                new
                {
                    Key = key,
                    Path = record.WorktreePath,
                    Project = record.Project.Trim(),
                    App = Blank(record.App),
                    Module = Blank(record.Module),
                    Lane = record.Lane.Trim(),
                    KeyId = Blank(record.KeyId),
                    Expires = Format(record.KeyId is null ? null : record.KeyExpiresAt),
                    At = record.At.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    Commit = Blank(record.PreparedCommit),
                    Role = Blank(record.Stamp?.Role),
                    WorkType = Blank(record.Stamp?.WorkType),
                    Scope = Blank(record.Stamp?.Scope),
                    Stack = Blank(record.Stamp?.Stack),
                    Tier = Blank(record.Stamp?.ModelTier),
                    ExcludedSkills = ProfileSelector.NormalizeSkills(record.Stamp?.ExcludedSkills) is { } skills
                        ? string.Join(",", skills) : null
                }, transaction: tx);
            // Onarım backfill'i (LaneKeys satırı) varsa atomik kaldır.
            db.Execute("DELETE FROM LaneKeys WHERE WorktreeKey=@Key;", new { Key = key }, transaction: tx);
        });
    }

    public LaneTree? Find(string worktreePath)
    {
        var key = Key(worktreePath);
        if (key.Length == 0)
        {
            return null;
        }
        using var db = Open();
        // The full record wins; the LaneKeys backfill is consulted only when no LaneTrees row
        // exists for the key.
        var row = db.QueryFirstOrDefault<Row>(
            @"SELECT WorktreePath, Project, App, Module, Lane, KeyId, PreparedAt, PreparedCommit,
       StampRole, StampWorkType, StampScope, StampStack, StampTier, StampExcludedSkills, KeyRevokedAt, KeyExpiresAt
FROM LaneTrees WHERE WorktreeKey=@Key;", new { Key = key });
        if (row is not null)
        {
            return row.ToTree();
        }
        // LaneTrees'te yoksa LaneKeys onarım backfill'ine bak; o da yoksa null.
        var legacy = db.QueryFirstOrDefault<LegacyRow>(
            "SELECT WorktreePath, KeyId, RecordedAt FROM LaneKeys WHERE WorktreeKey=@Key;", new { Key = key });
        // A backfill row becomes a tree with null project, app, module and lane, no stamp or
        // expiry, and its RecordedAt as the prepared time.
        return legacy is null ? null
            : new LaneTree(legacy.WorktreePath, null, null, null, null, legacy.KeyId, Parse(legacy.RecordedAt),
                Stamp: null, KeyExpiresAt: null);
    }

    public IReadOnlyList<LaneTree> List(string? project = null)
    {
        // A null or whitespace project lists everything; otherwise the trimmed name is compared
        // without case in SQL.
        var scope = Blank(project);
        using var db = Open();
        var trees = db.Query<Row>(
                @"SELECT WorktreePath, Project, App, Module, Lane, KeyId, PreparedAt, PreparedCommit,
       StampRole, StampWorkType, StampScope, StampStack, StampTier, StampExcludedSkills, KeyRevokedAt,
       KeyExpiresAt
FROM LaneTrees WHERE @Project IS NULL OR Project = @Project COLLATE NOCASE ORDER BY WorktreeKey;",
                new { Project = scope })
            .Select(row => row.ToTree())
            .ToList();
        // Onarım backfill'i: LaneTrees'te olmayan LaneKeys satırları (Project bilinmiyor → null).
        // project scope'u verildiyse legacy satırlar DIŞLANIR (Project bilinmiyor → kıyaslanamaz).
        if (scope is not null)
        {
            return trees;
        }
        // NOT IN skips backfill rows shadowed by a LaneTrees row for the same key, so each key
        // appears once. The result lists all LaneTrees rows first, then the backfill rows, each
        // group sorted by key on its own.
        var legacy = db.Query<LegacyRow>(
                @"SELECT WorktreePath, KeyId, RecordedAt FROM LaneKeys
WHERE WorktreeKey NOT IN (SELECT WorktreeKey FROM LaneTrees) ORDER BY WorktreeKey;")
            .Select(l => new LaneTree(l.WorktreePath, null, null, null, null, l.KeyId, Parse(l.RecordedAt),
                Stamp: null, KeyExpiresAt: null));
        return [.. trees, .. legacy];
    }

    public bool UpdateKey(string worktreePath, string keyId, DateTimeOffset? keyExpiresAt = null)
    {
        var key = Key(worktreePath);
        if (key.Length == 0 || string.IsNullOrWhiteSpace(keyId))
        {
            return false;
        }
        using var db = Open();
        // Only an existing LaneTrees row is updated, and any revocation on it is cleared. A
        // missing row or a backfill-only key returns false, and a null expiry clears the stored
        // one.
        return db.Execute(
            "UPDATE LaneTrees SET KeyId=@KeyId, KeyRevokedAt=NULL, KeyExpiresAt=@Expires WHERE WorktreeKey=@Key;",
            new { Key = key, KeyId = keyId.Trim(), Expires = Format(keyExpiresAt) }) == 1;
    }

    // Tek atomik transaction — önce LaneTrees, sonra RevokedKeys TOMBSTONE.
    // UPDATE 0 satır etkilese bile INSERT OR IGNORE tombstone'u yazar.
    public void MarkKeyRevoked(string keyId, DateTimeOffset revokedAt)
    {
        if (string.IsNullOrWhiteSpace(keyId))
        {
            return;
        }
        // Both statements share the trimmed key id and one UTC round-trip timestamp.
        var args = new { KeyId = keyId.Trim(), At = revokedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) };
        InTransaction((db, tx) =>
        {
            // The IS NULL guard keeps the earlier revocation time on rows already revoked;
            // likewise INSERT OR IGNORE keeps the earlier tombstone time when the insert
            // conflicts.
            db.Execute(
                "UPDATE LaneTrees SET KeyRevokedAt=@At WHERE KeyId=@KeyId AND KeyRevokedAt IS NULL;", args, transaction: tx);
            db.Execute(
                "INSERT OR IGNORE INTO RevokedKeys (KeyId, RevokedAt) VALUES (@KeyId, @At);", args, transaction: tx);
        });
    }

    // Revoke tombstone okuması (RevokedKeys). null = temiz (revoke edilmemiş) lease.
    public DateTimeOffset? FindKeyRevokedAt(string keyId)
    {
        if (string.IsNullOrWhiteSpace(keyId))
        {
            return null;
        }
        using var db = Open();
        // No tombstone gives null; a stored value is parsed back into a DateTimeOffset.
        return Parse(db.QueryFirstOrDefault<string?>(
            "SELECT RevokedAt FROM RevokedKeys WHERE KeyId=@KeyId;", new { KeyId = keyId.Trim() }));
    }

    public bool Remove(string worktreePath)
    {
        var key = Key(worktreePath);
        if (key.Length == 0)
        {
            return false;
        }
        // LaneTrees + LaneKeys onarım backfill'i atomik birlikte silinir.
        var removed = 0;
        InTransaction((db, tx) =>
        {
            // The count sums both deletes, so the result is true when either table held the key.
            removed = db.Execute("DELETE FROM LaneTrees WHERE WorktreeKey=@Key;", new { Key = key }, transaction: tx)
                      + db.Execute("DELETE FROM LaneKeys WHERE WorktreeKey=@Key;", new { Key = key }, transaction: tx);
        });
        return removed > 0;
    }

    /// <summary>Store-intern anahtar. Yol tek kaynak TurnWorktreeKey.Normalize; lower-case (LIKE-bağımsız ==).</summary>
    public static string Key(string worktreePath) => TurnWorktreeKey.Normalize(worktreePath).ToLowerInvariant();

    /// <summary>
    /// Trims values and turns null, empty or whitespace into SQL NULL.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Empty or whitespace text maps to null; malformed text throws from DateTimeOffset.Parse.
    /// </summary>
    private static DateTimeOffset? Parse(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The round-trip "O" format in UTC keeps stored timestamps in one offset and one text form.
    /// </summary>
    private static string? Format(DateTimeOffset? value) =>
        value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>LaneTrees satırı (Dapper eşlemesi).</summary>
    private sealed class Row
    {
        public string WorktreePath { get; init; } = "";
        public string? Project { get; init; }
        public string? App { get; init; }
        public string? Module { get; init; }
        public string? Lane { get; init; }
        public string? KeyId { get; init; }
        public string? PreparedAt { get; init; }
        public string? PreparedCommit { get; init; }
        public string? StampRole { get; init; }
        public string? StampWorkType { get; init; }
        public string? StampScope { get; init; }
        public string? StampStack { get; init; }
        public string? StampTier { get; init; }
        public string? StampExcludedSkills { get; init; }
        public string? KeyRevokedAt { get; init; }
        public string? KeyExpiresAt { get; init; }
        /// <summary>
        /// Columns map by position onto LaneTree. Text timestamps are parsed, and the stamp is
        /// rebuilt only when role and tier are both present.
        /// </summary>
        public LaneTree ToTree() => new(
            WorktreePath, Project, App, Module, Lane, KeyId, Parse(PreparedAt),
            Stamp(), PreparedCommit, Parse(KeyRevokedAt), Parse(KeyExpiresAt));

        /// <summary>Rol+tier stamp'i varsa selector; stamp yoksa null.</summary>
        public ProfileSelector? Stamp() => !string.IsNullOrWhiteSpace(StampRole) && !string.IsNullOrWhiteSpace(StampTier)
            ? new ProfileSelector(StampRole!, StampWorkType, StampScope, StampStack, StampTier!,
                ProfileSelector.NormalizeSkills(StampExcludedSkills?.Split(','))) : null;
    }

    // LaneKeys onarım backfill'i (project/lane/stamp bilinmiyor → null).
    private sealed class LegacyRow
    {
        /// <summary>
        /// Defaults to empty text, which Parse turns into a null prepared time.
        /// </summary>
        public string WorktreePath { get; init; } = "";
        public string RecordedAt { get; init; } = "";
        public string? KeyId { get; init; }
    }
}
