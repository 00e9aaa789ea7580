using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The result of re-identifying the opt-in source lane: a fresh per-key Conductor token issued
/// synchronously and written to the lane checkout's MCP config (lane.identity.refresh.md). A
/// positive record — the unsatisfiable case is a <c>null</c> refresh from
/// <see cref="LaneIdentityRefresher"/>.
/// </summary>
/// <param name="KeyId">the stable per-key install id (ap.&lt;host&gt;.&lt;key&gt;) the token presents.</param>
/// <param name="PreviousKeyId">the id the prior lease carried — present exactly when the revoke precondition ran.</param>
/// <param name="Replaced">the prior-key revocation result; <c>null</c> on a purely additive refresh with no prior key.</param>
/// <param name="Lease">the freshly-issued per-key Conductor token (server side only — the model-readable surface carries the id, never the token).</param>
/// <param name="Written">the absolute path of the lane checkout MCP config that now carries the token.</param>
public sealed record LaneIdentityRefresh(string KeyId, string PreviousKeyId, KeyRevocation Replaced, AgentPatLease Lease, string Written)
{
    /// <summary>The message when the target lane is not configured/opted in — the call refused cleanly (there is
    /// no source lane to re-identify) rather than calling Source Manager about an invalid target. The
    /// <c>{server}</c> slot is the SERVER's identity (<c>conductor-lane</c>), NEVER taken from the model.</summary>
    public static string NoTargetLine =>
        ConductorMessages.Text("lane.identity.refresh.no.target", ("server", (object) "conductor-lane"));

    /// <summary>The model-readable lines describing the replacement — says a new identity was issued and
    /// the effective path, and reports prior-key revocation honestly. Carries the id, never the token.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            var lines = new List<string>();
            lines.Add(
                ConductorMessages.Text("lane.identity.refresh.line", ("written", (object) Written), ("keyId", (object) KeyId)) +
                (PreviousKeyId is not null
                    ? ConductorMessages.Text("lane.identity.refresh.line#part.previous", ("keyId", (object) PreviousKeyId))
                    : ""));
            if (Replaced is not null)
            {
                lines.Add(Replaced.Revoked
                    ? ConductorMessages.Text("lane.identity.refresh.replaced#revoked", ("detail", (object) Replaced.Detail))
                    : Replaced.AlreadyRevoked
                        ? ConductorMessages.Text("lane.identity.refresh.replaced#already", ("detail", (object) Replaced.Detail))
                        : ConductorMessages.Text("lane.identity.refresh.replaced#not.revoked", ("detail", (object) Replaced.Detail)));
            }

            return lines;
        }
    }
}
