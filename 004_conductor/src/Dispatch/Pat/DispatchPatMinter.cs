/*
 * Leases and revokes lane PATs through the parent PAT found for a project and role. When there is
 * no parents source or no match, minting returns null and revoking returns a failed revocation
 * rather than throwing. Each lease carries a revoke callback bound to its project, role and key
 * id.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Pat.Lease;

namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>(proje, rol) parent PAT'i ile Gateway'den serit PAT'i kiralar ve iptal eder.</summary>
public sealed class DispatchPatMinter(IPatLeaseClient leases, IPatParentsSource parents)
{
    public string? ParentOf(string project, string role) => parents.Exists ? parents.Load().FindParent(project, role) : null;

    /// <summary>Parent yoksa null.</summary>
    public async Task<AgentPatLease?> MintAsync(string project, string lane, string role, CancellationToken ct)
    {
        if (ParentOf(project, role) is not { } parent) return null;
        // The lease is named "project/lane", e.g. "alpha/lane-2", and its lifetime comes from the
        // parents source.
        var lease = await leases.LeaseAsync(parent, $"{project}/{lane}", parents.Load().PrepareLeaseLifetimeSeconds, ct);
        // The callback uses CancellationToken.None, so cancelling the mint never cancels a later
        // revoke.
        return new AgentPatLease(lease.Token, lease.KeyId, lease.ExpiresAt,
            () => RevokeAsync(project, role, lease.KeyId, CancellationToken.None));
    }

    public async Task<KeyRevocation> RevokeAsync(string project, string role, string keyId, CancellationToken ct)
    {
        if (ParentOf(project, role) is not { } parent)
            return KeyRevocation.Of(keyId, false, CodedText.Of(KeyRevocation.FailedCode,
                ConductorMessages.Text("dispatch.pat.revoke.no.parent", ("key", keyId), ("project", project), ("role", role)), ("key", keyId)));
        try
        {
            return await leases.RevokeAsync(parent, keyId, ct)
                ? KeyRevocation.Of(keyId, true, CodedText.Of(KeyRevocation.RevokedCode, ConductorMessages.Text(KeyRevocation.RevokedCode, ("key", keyId)), ("key", keyId)))
                : KeyRevocation.AlreadyRevokedOf(keyId);
        }
        catch (Exception ex) when (ex is HttpRequestException or ConductorException or TaskCanceledException)
        {
            // HTTP, conductor and cancellation errors become a failed revocation with the message;
            // other exceptions propagate.
            return KeyRevocation.Of(keyId, false, CodedText.Of(KeyRevocation.FailedCode,
                ConductorMessages.Text(KeyRevocation.FailedCode, ("key", keyId), ("error", ex.Message)), ("key", keyId)));
        }
    }
}
