/*
 * Drives the LM Studio probe and the loaded-window reader through one fake models endpoint. It
 * checks the state view that LocalModelEndpoints builds from both readings.
 */
using System.Net;
using PriroTec.Conductor.Dispatch.Local;

namespace PriroTec.Conductor.Tests.Local;

// LM Studio durumu ve yuklu pencere: "lmstudio" istemcisi uzerinden /api/v1/models okunur
public class LmStudioBackendTests
{
    const string Models = """
        {"models":[
          {"key":"qwen","loaded_instances":[{"id":"qwen","config":{"context_length":32768}}],"capabilities":{}},
          {"key":"gemma","loaded_instances":[]}]}
        """;

    /// <summary>
    /// Only /api/v1/models gets the row's status, and any other path gets 404, though every
    /// response carries the Models body.
    /// </summary>
    static IHttpClientFactory Factory(string? baseUrl, HttpStatusCode status = HttpStatusCode.OK) => new FakeHttp((request, _) =>
        new HttpResponseMessage(request.RequestUri!.AbsolutePath == "/api/v1/models" ? status : HttpStatusCode.NotFound) { Content = new StringContent(Models) })
        .Factory(LmStudioHttpClient.Name, baseUrl);

    [Theory]
    [InlineData(null, HttpStatusCode.OK, null, "unmeasured")]
    [InlineData("http://lm.test", HttpStatusCode.InternalServerError, null, "unreachable")]
    [InlineData("http://lm.test", HttpStatusCode.OK, null, "reachable")]
    [InlineData("http://lm.test", HttpStatusCode.OK, "gemma", "reachable")]
    [InlineData("http://lm.test", HttpStatusCode.OK, "absent", "unreachable")]
    public async Task Probe(string? baseUrl, HttpStatusCode status, string? model, string state)
    {
        var factory = Factory(baseUrl, status);
        // A null base address gives unmeasured and a 500 gives unreachable. Asking for a key
        // missing from the list also gives unreachable, while a listed but unloaded gemma is still
        // reachable.
        var reading = await new LmStudioBackendProbe(factory).ProbeAsync(model);
        var view = LocalModelEndpoints.StatusOf(reading, await new LmStudioLoadedWindowReader(factory).ReadLoadedAsync());
        Assert.Equal(state, view.State);
        if (state == "reachable" && model is null)
            Assert.Equal((2, 1, "qwen", 32768L), (view.Models, view.Loaded, view.LoadedModels.Single().Key, view.LoadedModels[0].LoadedContextLength));
    }

    [Theory]
    [InlineData("qwen", 32768L, false)]
    [InlineData("gemma", null, true)]
    [InlineData("absent", null, true)]
    public async Task LoadedWindow(string model, long? context, bool notLoaded)
    {
        // Loaded qwen gives its 32768 window. Gemma, with no instances, and an unknown key both
        // give no window and NotLoaded true.
        var reading = await new LmStudioLoadedWindowReader(Factory("http://lm.test")).ReadAsync(model);
        Assert.Equal((context, notLoaded), (reading.ContextTokens, reading.NotLoaded));
    }
}
