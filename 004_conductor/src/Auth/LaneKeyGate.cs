/*
 * Authorizes a lane route by requiring a PAT caller with a key id. It then looks up a stored tree
 * in the route's project whose lane equals the slot, whose key id equals the caller's and whose
 * key is unrevoked. Find returns that tree, or null plus the denial, and Require throws the denial
 * instead.
 */
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Auth;

public sealed class LaneKeyGate
{
    private readonly ILaneTreeStore _trees;
    public LaneKeyGate(ILaneTreeStore trees) { _trees = trees; }

    public LaneTree Require(CallerIdentity identity, Dispatch.LaneRoute route)
        => Find(identity, route, out var err) ?? throw err!.ToException();

    public LaneTree? Find(CallerIdentity identity, Dispatch.LaneRoute route, out ConductorError? denial)
    {
        denial = null;
        if (identity.Kind != CallerKind.Pat || string.IsNullOrWhiteSpace(identity.KeyId))
        {
            // With no recorded failure reason, the denial uses the missing-credential code.
            var failure = identity.Failure ?? "auth.credential.missing";
            denial = ConductorError.Rejected(failure, Messages.ConductorMessages.Text("auth.lane.pat.required",
                ("detail", CallerAuth.Problem(failure).Detail)));
            return null;
        }
        var project = (route.Project ?? string.Empty).Trim();
        var slot = (route.Slot ?? string.Empty).Trim();
        // A blank project or slot skips the store and ends in the key-mismatch denial.
        var tree = project.Length == 0 || slot.Length == 0 ? null
            : _trees.List(project).FirstOrDefault(t => string.Equals(t.Lane, slot, StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.KeyId, identity.KeyId, StringComparison.Ordinal)
                && t.KeyRevokedAt is null);
        if (tree is null)
            denial = ConductorError.Rejected("auth.lane.key.mismatch", Messages.ConductorMessages.Text("auth.lane.key.mismatch",
                ("keyId", identity.KeyId), ("project", project), ("slot", slot)));
        return tree;
    }
}
