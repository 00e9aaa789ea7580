/*
 * Starts a local host with the /local-anthropic routes and registers a fake upstream under the
 * proxy's named client. It posts one messages request, then checks the relayed stream, the fixed
 * body and the observations endpoint.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Local;

namespace PriroTec.Conductor.Tests.Local;

// /local-anthropic: govde duzeltilip LM Studio'ya gecer, akis istemciye akar, yarim akis gozleme yazilir
public class LocalAnthropicProxyTests
{
    [Theory]
    [InlineData("event: message_stop\ndata: {\"type\":\"message_stop\"}\n\n", 0)]
    [InlineData("event: content_block_delta\ndata: {}\n\n", 1)]
    public async Task MessagesCallIsNormalizedAndRelayed(string sse, int failures)
    {
        // The upstream returns the row's SSE text; only the message_stop row forms a finished
        // stream.
        var upstream = new FakeHttp((_, _) => new HttpResponseMessage(HttpStatusCode.OK)
        { Content = new StringContent(sse, Encoding.UTF8, "text/event-stream") });
        await using var app = await TestHosts.StartLocalAsync(a => a.MapLocalAnthropicProxy(), services =>
        {
            services.AddSingleton<LocalAnthropicObservations>();
            services.AddOptions<ConductorOptions>();
            services.AddHttpClient(LocalAnthropicProxy.HttpClientName, c => c.BaseAddress = new Uri("http://lm.test"))
                .ConfigurePrimaryHttpMessageHandler(() => upstream);
        });
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var response = await http.PostAsync("/local-anthropic/v1/messages", new StringContent(
            """{"model":"m","messages":[{"role":"system","content":"s"},{"role":"user","content":"a"}]}""", Encoding.UTF8, "application/json"));

        Assert.Equal(sse, await response.Content.ReadAsStringAsync());
        // The /local-anthropic prefix is stripped before the request is forwarded.
        Assert.Equal("/v1/messages", upstream.Seen[^1].Request.RequestUri!.AbsolutePath);
        // The leading system message reaches the upstream with role user.
        Assert.Equal("user", JsonNode.Parse(upstream.Seen[^1].Body)!["messages"]![0]!["role"]!.GetValue<string>());
        var seen = JsonNode.Parse(await http.GetStringAsync("/local-anthropic/observations"))!;
        // The one call records one observation. A stream lacking message_stop also adds one
        // upstream failure.
        Assert.Equal((1, failures), (seen["observations"]!.AsArray().Count, seen["upstreamFailures"]!.AsArray().Count));
    }
}
