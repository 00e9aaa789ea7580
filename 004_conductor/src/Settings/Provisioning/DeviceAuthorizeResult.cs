namespace PriroTec.Conductor.Settings.Provisioning;

// Local project DTOs.
public sealed record DeviceAuthorizeResult(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    int    ExpiresIn,
    int    Interval);
