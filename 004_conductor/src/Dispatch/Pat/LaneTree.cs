/*
 * Immutable record pairing a worktree path with its project, app, module, lane and key id, plus
 * nullable preparation and key times.
 */
namespace PriroTec.Conductor.Dispatch.Pat;

public sealed record LaneTree(
    string WorktreePath,
    string Project,
    string App,
    string Module,
    string Lane,
    string KeyId,
    DateTimeOffset? PreparedAt,
    ProfileSelector? Stamp = null,
    string? PreparedCommit = null,
    DateTimeOffset? KeyRevokedAt = null,
    DateTimeOffset? KeyExpiresAt = null);
