using System.Net.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// LM Studio API istemcilerinin ortak sözleşmesi. Sıcak yüklemenin engin üst sınırı tek yerde
/// tanımlanır; okuma zaman aşımı yükleme bitmeden bağlantıyı koparıyordu.
/// </summary>
public static class LmStudioEndpoint
{
    public static readonly TimeSpan LifecycleTimeout = TimeSpan.FromMinutes(30);

    public static HttpClient CreateClient(IHttpClientFactory factory, ProbeLocalTarget target)
    {
        var client = factory.CreateClient();
        client.BaseAddress = new Uri(target.LmStudioUrl);
        client.Timeout = LifecycleTimeout;
        return client;
    }
}
