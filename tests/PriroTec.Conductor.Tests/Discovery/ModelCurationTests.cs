/*
 * Checks that SqliteModelConfigStore merges discovery outcomes into a runner's model list and
 * applies operator curation on top, and checks the catalog snapshot store. Each test uses its own
 * database.
 */
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Tests.Discovery;

// kesif sonucu ModelConfig'e birlesir, operator kurasyonu (acik/sira) ustune yazilir
public sealed class ModelCurationTests : TempDirTest
{
    readonly SqliteConnectionFactory db;

    public ModelCurationTests()
    {
        // xUnit builds a new instance for each test, so every test gets a fresh database in its
        // own temp directory.
        db = Database(dir);
    }

    /// <summary>
    /// Each model's label is its id in upper case.
    /// </summary>
    static DiscoveredModel M(string id, params string[] tags) => new(id, id.ToUpperInvariant(), "discovered", tags, []);

    [Fact]
    public void DiscoverThenCurate()
    {
        var store = new SqliteModelConfigStore(db);
        var first = store.MergeDiscovered("cursor", DiscoveryOutcome.Measured([M("b"), M("a")]));
        // Added keeps the discovery order rather than sorting.
        Assert.Equal(["b", "a"], first.Added);

        store.UpdateCuration("cursor", [new ModelCurationUpdate("b", true, 1), new ModelCurationUpdate("a", true, 2)]);
        var cfg = store.Get("cursor");
        // Curation order 1 then 2 keeps b ahead of a, and both are enabled.
        Assert.Equal(["b", "a"], cfg.Models.Select(m => m.Id));
        Assert.All(cfg.Models, m => Assert.True(m.Enabled));
        Assert.Equal("success", cfg.DiscoveryStatus);
    }

    [Theory]
    [InlineData(false, "a,b", "b")]   // kaynakta kaybolan silinmez, isaretlenir
    [InlineData(true, "a", "b")]      // yetkili kaynakta budanir
    public void MissingFromSource(bool prune, string kept, string stale)
    {
        var store = new SqliteModelConfigStore(db);
        store.MergeDiscovered("local", DiscoveryOutcome.Measured([M("a"), M("b")]));
        // The second discovery drops b, and b is reported as removed from source either way. Only
        // the prune flag decides whether b is deleted or kept with the removed tag.
        var r = store.MergeDiscovered("local", DiscoveryOutcome.Measured([M("a")]), prune);
        Assert.Equal([stale], r.RemovedFromSource);
        var models = store.Get("local").Models;
        Assert.Equal(kept, string.Join(",", models.Select(m => m.Id)));
        Assert.Equal(!prune, models.Any(m => m.Tags.Contains(ModelMerge.RemovedTag)));
    }

    [Fact]
    public void UnmeasuredKeepsCatalogButRecordsStatus()
    {
        var store = new SqliteModelConfigStore(db);
        store.MergeDiscovered("local", DiscoveryOutcome.Measured([M("a", "loaded", "mine")]));
        // An unmeasured outcome with an empty list records failed and its reason, but leaves the
        // one stored model in place.
        store.MergeDiscovered("local", DiscoveryOutcome.Unmeasured("LM Studio yok", []));
        var cfg = store.Get("local");
        Assert.Equal(("failed", "LM Studio yok", 1), (cfg.DiscoveryStatus, cfg.DiscoveryReason, cfg.Models.Count));

        // yeniden olculunce kaynak etiketi tazelenir, kullanici etiketi kalir
        store.MergeDiscovered("local", DiscoveryOutcome.Measured([M("a", "ctx:4096")]));
        Assert.Equal(["ctx:4096", "mine"], store.Get("local").Models[0].Tags.Order());
    }

    [Fact]
    public void CatalogSnapshot_KeepsLastMeasuredKeys()
    {
        var store = new SqliteLmStudioCatalogSnapshotStore(db);
        Assert.Null(store.Read());
        store.Record(["m1", "m2"]);
        store.Record(["m3"]);
        // A newer record replaces the older keys instead of adding to them; before any record,
        // Read returns null.
        Assert.Equal(["m3"], store.Read().ModelKeys);
    }
}
