/*
 * Contract for lane-tree records keyed by worktree path. It supports listing with an optional
 * project filter, assigning a key with an optional expiry, marking a key revoked, and asking when
 * that key was revoked.
 */
namespace PriroTec.Conductor.Dispatch.Pat;

public interface ILaneTreeStore
{
    void Record(LaneTreeRecord record);
    LaneTree? Find(string worktreePath);
    IReadOnlyList<LaneTree> List(string? project = null);
    bool UpdateKey(string worktreePath, string keyId, DateTimeOffset? keyExpiresAt = null);
    void MarkKeyRevoked(string keyId, DateTimeOffset revokedAt);
    DateTimeOffset? FindKeyRevokedAt(string keyId);
    bool Remove(string worktreePath);
}
