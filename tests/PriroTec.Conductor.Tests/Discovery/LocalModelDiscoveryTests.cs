/*
 * Runs local model discovery through ModelDiscoveryEndpoints.PostDiscover against SQLite stores
 * and a fake catalog HTTP client, then reads what landed in the model config. Candidates are
 * stored and LocalCatalogCandidateMigration runs before the provider is built. Discovery then
 * joins those candidates with the live catalog answer and with pins from the probe register.
 */
using System.Net;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Tests.Discovery;

// POST /models/discover local: aday modeller LM Studio katalogundaki durumlariyla ModelConfig'e yazilir
public sealed class LocalModelDiscoveryTests : TempDirTest
{
    [Fact]
    public async Task DiscoverMergesCandidatesWithLiveState()
    {
        var db = Database(dir);
        var candidates = new SqliteLocalModelCandidateStore(db);
        candidates.Set("qwen", true, "Qwen 3");
        candidates.Set("gemma", true, null);
        var (register, ledger, snapshot) = (new SqliteProbeRegisterStore(db), new SqliteStoreMigrationLedger(db), new SqliteLmStudioCatalogSnapshotStore(db));
        LocalCatalogCandidateMigration.Run(register, candidates, ledger);
        // The catalog lists qwen loaded with a 32768 context and vision, and lists gemma only
        // under the key gemma@q4, with no loaded instance.
        var lmStudio = new FakeHttp((_, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("""
                {"models":[{"key":"qwen","loaded_instances":[{"id":"qwen","config":{"context_length":32768}}],"capabilities":{"vision":true}},
                           {"key":"gemma@q4","loaded_instances":[]}]}
                """)
        });
        var discovery = new ModelDiscoveryService([new LocalModelDiscoveryProvider(
            lmStudio.Factory(LmStudioHttpClient.Name, "http://lm.test"), register, candidates, ledger, snapshot)]);
        var models = new SqliteModelConfigStore(db);

        await ModelDiscoveryEndpoints.PostDiscover("local", discovery, models, default);

        var byId = models.Get("local").Models.ToDictionary(m => m.Id);
        // qwen keeps its candidate label and takes its availability, capability and context from
        // the catalog. gemma, absent under its own key, is marked missing with a stale-key tag
        // naming the catalog key.
        Assert.Equal(("Qwen 3", "available", "vision"), (byId["qwen"].Label, byId["qwen"].Availability, string.Join(",", byId["qwen"].Capabilities)));
        Assert.Equal(["content", "ctx:32768", "loaded"], byId["qwen"].Tags.Order());
        Assert.Equal(("missing", "content,stale-key:gemma@q4"), (byId["gemma"].Availability, string.Join(",", byId["gemma"].Tags.Order())));
        // The snapshot stores the keys exactly as the catalog answered them, not the candidate
        // ids.
        Assert.Equal(["gemma@q4", "qwen"], snapshot.Read().ModelKeys.Order());
    }

    // Ayni modelin harf farki olan anahtarlarla pinli kayitlari kesfi dusurmez; pin'ler tek modelde toplanir
    [Fact]
    public async Task DiscoverJoinsPinsOfKeysDifferingOnlyInCase()
    {
        var db = Database(dir);
        var candidates = new SqliteLocalModelCandidateStore(db);
        candidates.Set("qwen", true, null);
        var (register, ledger, snapshot) = (new SqliteProbeRegisterStore(db), new SqliteStoreMigrationLedger(db), new SqliteLmStudioCatalogSnapshotStore(db));
        // Writes four register cells: keys Qwen and qwen, each with its own topology, on both pin
        // axes.
        foreach (var (key, topology) in new[] { ("Qwen", "tek"), ("qwen", "cift") })
            foreach (var axis in new[] { RolePinDeriver.CodeCapabilityAxis, RolePinDeriver.PathAxis })
                register.Upsert(new ProbeRegisterCell(key, axis, topology, "off", "GECER", "", "e", null, "derive", "h", DateTimeOffset.UtcNow, SetCount: 2));
        LocalCatalogCandidateMigration.Run(register, candidates, ledger);
        var lmStudio = new FakeHttp((_, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("""{"models":[{"key":"qwen","loaded_instances":[]}]}""")
        });
        var discovery = new ModelDiscoveryService([new LocalModelDiscoveryProvider(
            lmStudio.Factory(LmStudioHttpClient.Name, "http://lm.test"), register, candidates, ledger, snapshot)]);
        var models = new SqliteModelConfigStore(db);

        await ModelDiscoveryEndpoints.PostDiscover("local", discovery, models, default);

        // The cells of both keys end up on the one qwen model, with one pin tag per topology, so
        // the case difference neither fails discovery nor splits the pins.
        Assert.Equal(["content", "pin:kod@cift/off", "pin:kod@tek/off"], models.Get("local").Models.Single(m => m.Id == "qwen").Tags.Order());
    }
}
