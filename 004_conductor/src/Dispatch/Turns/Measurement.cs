/*
 * Two immutable records: one holds a turn measurement's outcome, note, time and optional evidence,
 * the other the result of writing that stamp.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Only outcome, note and time are required; the other members default to null if omitted.
/// </summary>
public sealed record TurnBirthStamp(
    string Outcome,
    string Note,
    DateTimeOffset MeasuredAt,
    string? TurnId = null,
    string? SessionId = null,
    IReadOnlyList<TurnProfileApplication>? ProfileEvidence = null,
    TurnSkillEvidence? SkillEvidence = null);

public sealed record TurnBirthStampWrite(
    bool Stamped,
    DateTimeOffset? ClosedAt = null,
    string? ClosedBy = null);
