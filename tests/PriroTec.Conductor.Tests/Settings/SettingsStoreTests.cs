/*
 * Checks the SQLite-backed turn permission rule and work folder stores over a freshly built schema
 * in the test folder. Save returns a result with Saved, DuplicateOf or Missing set, so each case
 * is checked by which field is filled rather than by catching an exception.
 */
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Tests.Settings;

// ayar depolari: ayni secim ayni koordinatta iki kez kaydedilmez, silinmis satir duzenlenmez
public sealed class SettingsStoreTests : TempDirTest
{
    readonly SqliteConnectionFactory db;

    public SettingsStoreTests()
    {
        db = Database(dir);
    }

    [Fact]
    public void Turn_permission_rule_is_refused_twice_in_one_coordinate_only()
    {
        ITurnPermissionRuleStore store = new SqliteTurnPermissionRuleStore(db);
        var first = store.Save(null, "Bash(npm test)", "allow", "proj", null, null, "note").Saved!;

        // Rule, verdict and project match the first save and only the last argument differs, so
        // nothing is stored and the first row's Id comes back as the duplicate.
        Assert.Equal(first.Id, store.Save(null, "Bash(npm test)", "allow", "proj", null, null, null).DuplicateOf);
        // A value in the fifth position gives a different coordinate, so the same rule is stored a
        // second time.
        Assert.NotNull(store.Save(null, "Bash(npm test)", "allow", "proj", "dev", null, null).Saved);
        // An id that names no row reports Missing instead of inserting.
        Assert.True(store.Save(999, "Bash(x)", "allow", null, null, null, null).Missing);
        // Two rows: the first save and the dev save.
        Assert.Equal(2, ((ITurnPermissionRuleSource)store).List().Count);
        Assert.True(store.Delete(first.Id));
        Assert.Single(store.List());
    }

    [Fact]
    public void Work_folder_path_is_unique_and_a_removed_folder_is_not_resurrected()
    {
        IWorkFolderStore store = new SqliteWorkFolderStore(db);
        WorkFolderInput Input(string path) => new(path, "claude-code", ["proj"], "dev", ["mcp"], false, 3600, []);
        var saved = store.Save(null, Input("/w/a")).Saved!;

        Assert.Equal(saved.Id, store.Save(null, Input("/w/a")).DuplicateOf);
        // RecordKey writes key-1 onto the row, and Find reads it back.
        store.RecordKey(saved.Id, "key-1", DateTimeOffset.UtcNow.AddHours(1), 3600, DateTimeOffset.UtcNow);
        Assert.Equal("key-1", store.Find(saved.Id)!.KeyId);
        Assert.True(store.Delete(saved.Id));
        // Once the row is deleted, saving with its old id reports Missing, so an edit cannot bring
        // the row back.
        Assert.True(store.Save(saved.Id, Input("/w/a")).Missing);
        Assert.Empty(store.List());
    }
}
