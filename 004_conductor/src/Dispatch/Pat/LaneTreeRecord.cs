/*
 * Mirrors LaneTree's identifying fields, but its At time is required and it carries no key
 * revocation time.
 */
namespace PriroTec.Conductor.Dispatch.Pat;

public sealed record LaneTreeRecord(
    string WorktreePath,
    string Project,
    string App,
    string Module,
    string Lane,
    string KeyId,
    DateTimeOffset At,
    ProfileSelector? Stamp = null,
    string? PreparedCommit = null,
    DateTimeOffset? KeyExpiresAt = null);
