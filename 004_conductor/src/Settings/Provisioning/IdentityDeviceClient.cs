/*
 * Calls three identity endpoints (device authorization, device-code polling and PAT validation) as
 * typed async methods over one injected HttpClient. Each posts a JSON body through
 * PostEnvelopeAsync and runs inside UpstreamOperation.RunAsync under its own failure code. The
 * calls are independent apart from PollAsync taking the DeviceCode from an AuthorizeAsync result.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Conductor.Settings.Provisioning;

// Identity HTTP client for configure device and PAT flows.
public sealed class IdentityDeviceClient(HttpClient http) : IIdentityDeviceClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so anonymous bodies send
    /// "deviceCode" or "credential" and the PascalCase result records still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Task<DeviceAuthorizeResult> AuthorizeAsync(DeviceAuthorizeBody request, CancellationToken cancellationToken)
        => UpstreamOperation.RunAsync("credential.device.authorize.failed", () => http.PostEnvelopeAsync<DeviceAuthorizeBody, DeviceAuthorizeResult>("identity/device/authorize", request, Json, "identity device authorize", cancellationToken));

    /// <summary>
    /// Each call is a single request and does not wait for the Interval from AuthorizeAsync, so the
    /// caller paces repeated polls.
    /// </summary>
    public Task<DeviceTokenResult> PollAsync(string deviceCode, CancellationToken cancellationToken)
        => UpstreamOperation.RunAsync("credential.device.token.failed", () => http.PostEnvelopeAsync<object, DeviceTokenResult>("identity/device/token", new { deviceCode }, Json, "identity device token", cancellationToken));

    /// <summary>
    /// The credential goes in the JSON body as "credential", not in a request header.
    /// </summary>
    public Task<IdentityPatValidation> ValidateAsync(string credential, CancellationToken cancellationToken)
        => UpstreamOperation.RunAsync("credential.pat.validate.failed", () => http.PostEnvelopeAsync<object, IdentityPatValidation>("identity/pat/validate", new { credential }, Json, "identity pat validate", cancellationToken));
}
