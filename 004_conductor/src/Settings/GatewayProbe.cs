using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// The gateway-reachability proof's read: one bounded authenticated GET of
/// `identity/projects`, classified by the pre-dispatch contract. The endpoint
/// comes from the caller; the PAT comes from the Conductor-owned secret store.
/// </summary>
public sealed class GatewayProbe
{
    /// <summary>The probe's deadline: ten seconds covers a loaded gateway.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public const string ClientName = "gateway-probe";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory factory;
    private readonly ConductorSecrets secrets;

    public GatewayProbe(IHttpClientFactory factory, ConductorSecrets secrets)
    {
        this.factory = factory;
        this.secrets = secrets;
    }

    /// <summary>
    /// One GET. A deadline hit is classified as cancelled, HTTP and Conductor
    /// failures go to the classifier as they are, and a successful read of the
    /// gateway's JSON envelope is `ok`. An unparseable base URL surfaces as the
    /// classifier's address verdict.
    /// </summary>
    public async Task<GatewayResponseVerdict> ProbeAsync(string apiBase, CancellationToken ct)
    {
        var address = GatewayResponseClassifier.Address(apiBase);
        if (address is not null)
        {
            return address;
        }
        using var client = factory.CreateClient(ClientName);
        client.BaseAddress = new Uri(apiBase.TrimEnd('/') + "/");
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        if (Pat() is { } pat)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pat);
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);
        try
        {
            await client.GetEnvelopeAsync<JsonElement>("identity/projects", Json, ConductorMessages.Text("settings.gateway.probe#part.context"), deadline.Token);
            return new GatewayResponseVerdict(GatewayResponseClass.Ok, ConductorMessages.Text("settings.gateway.probe#ok", ("apiBase", apiBase)), null);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            return GatewayResponseClassifier.Of(exception, timedOut: true);
        }
        catch (Exception exception) when (exception is HttpRequestException or ConductorException)
        {
            return GatewayResponseClassifier.Of(exception, timedOut: false);
        }
    }

    // An unreadable secret store means no PAT: the probe goes out without one.
    private string? Pat()
    {
        try
        {
            return secrets.Get(SecretKeys.GatewayPat);
        }
        catch (ConductorException conductor) when (conductor.Code == "secret.store.unreadable")
        {
            return null;
        }
    }
}
