namespace PriroTec.Conductor.Dispatch.Turns;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Services;

/// <summary>
/// Klasör doğum okuması (klasör doğumu üç şeritli). Bu kayıt
/// yalnız okunur; ham iç defter yerine yalnız türemiş ölçümleri taşır.
/// </summary>
public sealed record TurnBirthReading(
    string DispatchId,
    string Outcome,
    string Note,
    string? TurnId = null,
    string? SessionId = null,
    string? SessionName = null,
    DateTimeOffset? MeasuredAt = null,
    IReadOnlyList<TurnProfileApplication>? ProfileEvidence = null,
    TurnSkillEvidence? SkillEvidence = null,
    TurnSkillExclusion? SkillExclusion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Hints = null);
