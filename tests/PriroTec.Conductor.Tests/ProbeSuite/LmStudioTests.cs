/*
 * Tests for the LM Studio library. They cover the lifecycle client listing loaded instances and
 * loading and unloading over REST, the effective config deviation checks, the catalog's live tags
 * and key lookup, and the probe that finds a model's load config JSON on disk. HTTP goes to
 * FakeHttp keyed by path; disk tests write under the temp dir.
 */
using System.Net;
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Tests.ProbeSuite;

public class LmStudioTests : TempDirTest
{
    /// <summary>Istegi kaydeden ve yol basina sabit govde donen sahte LM Studio.</summary>
    private static FakeHttp Handler(Dictionary<string, string> bodies) => new((request, _) =>
        bodies.TryGetValue(request.RequestUri!.AbsolutePath, out var body) ? FakeHttp.Json(body) : new HttpResponseMessage(HttpStatusCode.NotFound));

    private const string Models = """
        { "models": [
          { "key": "qwen3-8b", "max_context_length": 40960, "capabilities": { "vision": false, "trained_for_tool_use": true },
            "loaded_instances": [ { "id": "qwen3-8b", "config": { "context_length": 32768, "parallel": 2, "flash_attention": true } } ] },
          { "key": "gemma-3", "loaded_instances": [] } ] }
        """;

    [Fact]
    public async Task Lifecycle_lists_loads_and_unloads_over_the_rest_api()
    {
        var handler = Handler(new()
        {
            ["/api/v1/models"] = Models,
            ["/api/v1/models/load"] = """{ "status": "loaded", "instance_id": "gemma-3", "load_config": { "context_length": 8192 } }""",
            ["/api/v1/models/unload"] = """{ "instance_id": "qwen3-8b" }""",
        });
        var lifecycle = new LmStudioModelLifecycle(new HttpClient(handler) { BaseAddress = new Uri("http://lm.test") });

        var loaded = Assert.Single(await lifecycle.ListLoadedAsync());
        // Effective config values come back as strings. qwen3-8b is the only loaded instance in
        // Models.
        Assert.Equal(("qwen3-8b", "32768"), (loaded.Id, loaded.EffectiveConfig["context_length"]));
        // Parallel 2 counts as a deviation. An expected context of 65536 deviates from the loaded
        // 32768, while an equal expectation gives null.
        Assert.NotNull(EffectiveConfigValidation.ParallelDeviation(loaded.EffectiveConfig));
        Assert.NotNull(EffectiveConfigValidation.ContextLengthDeviation(loaded.EffectiveConfig, 65536));
        Assert.Null(EffectiveConfigValidation.ContextLengthDeviation(loaded.EffectiveConfig, 32768));

        // The requested 8192 is sent in the load body as context_length.
        var load = await lifecycle.LoadAsync("gemma-3", 8192);
        Assert.True(load.Loaded);
        Assert.Contains("\"context_length\":8192", handler.Seen.Single(r => r.Request.RequestUri!.AbsolutePath.Contains("/load")).Body);

        // Each instance in the loaded list is unloaded by instance_id, one here, and the count of
        // unloads is returned.
        Assert.Equal(1, await lifecycle.UnloadAllAsync());
        Assert.Contains("{\"instance_id\":\"qwen3-8b\"}", handler.Seen[^1].Body);
    }

    [Fact]
    public async Task Catalog_reads_live_tags_and_finds_a_key_by_its_base()
    {
        var info = await new LmStudioModelCatalog(new HttpClient(Handler(new() { ["/api/v1/models"] = Models }))
            { BaseAddress = new Uri("http://lm.test") }).GetAsync("qwen3-8b");
        // Live tags come from the loaded state and the loaded context. Capabilities keep only true
        // flags, so vision is dropped.
        Assert.Equal(["loaded", "ctx:32768"], LmStudioAvailabilityOverlay.LiveTags(info!));
        Assert.Equal(["trained_for_tool_use"], LmStudioAvailabilityOverlay.LiveCapabilities(info!));
        // The suffix after @ is ignored when matching a key by its base.
        Assert.Equal("qwen3-8b", LmStudioAvailabilityOverlay.FindKeyByBase(["gemma-3", "qwen3-8b"], "qwen3-8b@q4_k_m"));
    }

    [Fact]
    public void Disk_config_is_located_by_model_key_and_unchecked_fields_stay_unset()
    {
        // A publisher folder, a model folder and a .gguf.json file form the layout Locate searches
        // below the given root.
        var model = Directory.CreateDirectory(Path.Combine(dir, "lmstudio-community", "Qwen3-8B-GGUF")).FullName;
        File.WriteAllText(Path.Combine(model, "Qwen3-8B-Q4_K_M.gguf.json"), """
            { "load": { "fields": [ { "key": "llm.load.contextLength", "value": 32768 },
                { "key": "llm.load.llama.kCacheQuantizationType", "value": { "checked": true, "value": "q8_0" } },
                { "key": "llm.load.llama.vCacheQuantizationType", "value": { "checked": false, "value": "q4_0" } } ] },
              "operation": { "fields": [ { "key": "llm.prediction.temperature", "value": 0.6 },
                { "key": "llm.prediction.topKSampling", "value": 20 } ] } }
            """);

        // The key qwen/qwen3-8b matches the Qwen3-8B folder despite the different publisher and
        // letter case, as a single match.
        var snapshot = LoadConfigProbe.Locate("qwen/qwen3-8b", dir);
        Assert.Equal(LoadConfigState.SingleMatched, snapshot.State);
        // A checked field yields its inner value; an unchecked one stays null even though a value
        // is written.
        Assert.Equal((32768L, "q8_0", (string?)null), (snapshot.ContextLength!.Value, snapshot.KCacheQuantization, snapshot.VCacheQuantization));
        Assert.Equal((0.6, 20), (snapshot.Prediction!.Temperature!.Value, snapshot.Prediction.TopK!.Value));
        // With no file for gemma-3 the state is None.
        Assert.Equal(LoadConfigState.None, LoadConfigProbe.Locate("gemma-3", dir).State);
    }
}
