namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>Serit icin kiralanmis PAT; RevokeNowAsync onu hemen iptal eder.</summary>
public sealed class AgentPatLease(string token, string keyId, DateTimeOffset? expiresAtUtc, Func<Task<KeyRevocation>> revoke)
{
    public string Token => token;

    public string KeyId => keyId;

    public DateTimeOffset? ExpiresAtUtc => expiresAtUtc;

    public Task<KeyRevocation> RevokeNowAsync() => revoke();
}
