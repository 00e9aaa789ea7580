/*
 * Declares the identity calls for a device flow and for checking a PAT. The poll loop calls
 * PollAsync with the device code that AuthorizeAsync returned.
 */
using PriroTec.Conductor.AppPaths;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Cihaz akisi ve PAT dogrulamasi icin identity istemcisi.</summary>
public interface IIdentityDeviceClient
{
    Task<DeviceAuthorizeResult> AuthorizeAsync(DeviceAuthorizeBody request, CancellationToken cancellationToken);

    Task<DeviceTokenResult> PollAsync(string deviceCode, CancellationToken cancellationToken);

    Task<IdentityPatValidation> ValidateAsync(string credential, CancellationToken cancellationToken);
}
