/*
 * Tests the runner model sources. ClaudeModelDiscoveryProvider pages through a models API with a
 * key from ConductorSecrets, and the same provider is also run inside the conductor host against a
 * small local API. CursorModelDiscoveryProvider.Parse reads command output text.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Tests.Discovery;

// runner model kaynaklari: Anthropic Models API (sayfali) ve cursor agent models ciktisi
public class ModelDiscoveryProviderTests : TempDirTest
{
    /// <summary>
    /// The first page holds m1 and m2, with has_more and last_id m2; only a request carrying
    /// after_id=m2 gets the last page, m3.
    /// </summary>
    static FakeHttp Pages() => new((request, _) => new HttpResponseMessage(HttpStatusCode.OK)
    {
        Content = new StringContent(request.RequestUri!.Query.Contains("after_id=m2")
            ? """{"data":[{"id":"m3","display_name":"M3"}],"has_more":false,"last_id":"m3"}"""
            : """{"data":[{"id":"m1","display_name":"M1"},{"id":"m2"}],"has_more":true,"last_id":"m2"}""")
    });

    /// <summary>
    /// A fresh file path per call keeps the secret stores apart; the key comes from the options
    /// value.
    /// </summary>
    static ConductorSecrets Secrets(string? key) =>
        new(new FileSecretStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat"), null!),
            Options.Create(new ConductorOptions { Discovery = { AnthropicApiKey = key } }));

    [Fact]
    public async Task Claude_PagesThroughModelsApi()
    {
        var pages = Pages();
        var outcome = await new ClaudeModelDiscoveryProvider(new HttpClient(pages) { BaseAddress = new Uri("http://api.test/") }, Secrets("k1")).DiscoverAsync();
        Assert.True(outcome.IsMeasured);
        // m2 has no display_name, so its label falls back to its id.
        Assert.Equal(["m1:M1", "m2:m2", "m3:M3"], outcome.Models.Select(m => $"{m.Id}:{m.Label}"));
        // Both pages are requested with limit=1000 and the x-api-key header; the second continues
        // after the first page's last_id.
        Assert.Equal(["/v1/models?limit=1000 k1", "/v1/models?limit=1000&after_id=m2 k1"], pages.Seen.Select(s => s.Request.RequestUri!.PathAndQuery + " " + string.Join("", s.Request.Headers.GetValues("x-api-key"))));
    }

    [Fact]
    public async Task Claude_HostUsesConfiguredModelsApiBase()
    {
        // The local API serves models under a path prefix and the host is configured with that
        // prefix as its base URL, so the result shows v1/models is appended to the configured base
        // path.
        await using var api = await TestHosts.StartLocalAsync(a => a.MapGet("/anthropic/v1/models", () =>
            Results.Json(new { data = new[] { new { id = "m1" } }, has_more = false })));
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            using var scope = app.Services.CreateScope();
            var outcome = await scope.ServiceProvider.GetRequiredService<ModelDiscoveryService>().DiscoverAsync("claude-code");
            Assert.Equal(["m1"], outcome.Models.Select(m => m.Id));
        }, $"--Conductor:Discovery:AnthropicBaseUrl={api.Urls.Single()}/anthropic", "--Conductor:Discovery:AnthropicApiKey=k1");
    }

    [Fact]
    public async Task Claude_WithoutKeyIsNotConfigured()
    {
        var pages = Pages();
        var outcome = await new ClaudeModelDiscoveryProvider(new HttpClient(pages), Secrets(null)).DiscoverAsync();
        Assert.Equal(("not-configured", false), (outcome.Status, outcome.IsMeasured));
        Assert.Empty(pages.Seen);
    }

    [Fact]
    public void Cursor_ParsesIdLabelLines()
    {
        // Only "id - label" lines count. The header, blank lines and the tip line are skipped, and
        // the trailing carriage return is dropped.
        var models = CursorModelDiscoveryProvider.Parse("Available models\n\nauto - Auto\ngpt-5 - GPT-5 (current)\r\n\nTip: use --model <id> to switch\n");
        Assert.Equal(["auto:Auto", "gpt-5:GPT-5 (current)"], models.Select(m => $"{m.Id}:{m.Label}"));
    }
}
