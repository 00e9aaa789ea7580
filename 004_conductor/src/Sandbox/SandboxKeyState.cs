using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Sandbox;

/// <summary>Cagiran anahtarin durumu: ret (varsa) ve bilinen bitis zamani.</summary>
public sealed record SandboxKeyState(ConductorError? Rejection, DateTimeOffset? ExpiresAt)
{
    public static SandboxKeyState Reject(ConductorError rejection) => new(rejection, null);
}
