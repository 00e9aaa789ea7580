/*
 * Immutable lock record with a reason, release command, closable and revivable flags, and optional
 * coded release details.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record LaneLock(
    string Reason,
    string ReleaseCommand,
    bool Closable,
    bool Revivable,
    string? ReasonCode = null,
    string? ReleasedByCode = null,
    IReadOnlyDictionary<string, object?>? ReleasedByParams = null);
