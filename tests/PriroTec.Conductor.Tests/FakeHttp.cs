/*
 * Test HTTP handler kept between arrange and assert steps. It can be used directly inside an
 * HttpClient, or registered as the primary handler of a named client in a DI-built factory.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Tests;

// Sahte HTTP ucu: istekleri govdeleriyle kaydeder, cevabi testin verdigi islev uretir
internal sealed class FakeHttp(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the answer runs, so assertions can use the text without reading
        // the content again. A request with no content records an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Seen.Add((request, body));
        return answer(request, body);
    }

    // Adli istemcisi bu uca giden IHttpClientFactory
    public IHttpClientFactory Factory(string name, string? baseUrl)
    {
        var services = new ServiceCollection();
        // The same instance is the primary handler for every client the factory creates, so they
        // all share Seen. A null baseUrl leaves BaseAddress unset.
        services.AddHttpClient(name, c => { if (baseUrl is not null) c.BaseAddress = new Uri(baseUrl); }).ConfigurePrimaryHttpMessageHandler(() => this);
        return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    }

    /// <summary>
    /// Builds a UTF-8 application/json response whose status is 200 unless another is given.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
