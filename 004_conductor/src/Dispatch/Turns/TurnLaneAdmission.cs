namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnLaneSelection(string Source, string Rationale)
{
    /// <summary>
    /// The short tag prepended to a resolved-from-absence turn's own
    /// verdict reason so an affiliate can read, in the verdict envelope,
    /// both that the platform picked the lane and why.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Brief { get; init; }
}

/// <summary>
/// The machine-readable twin of TurnLaneSelector's plain-language
/// reasons. The ".area.unmeasured" leaf separates an unknown lane from a
/// known-but-unmeasured seat while preserving the established
/// turn.lane.refusal prefix.
/// </summary>
public static class TurnLaneRefusalCodes
{
    public const string Name = "turn.lane.refusal.name";
    public const string SameIdentity = "turn.lane.refusal.same.identity";
    public const string SameDisabled = "turn.lane.refusal.same.disabled";
    /// <summary>
    /// An active, finite declared area for the effective lane was not finitely
    /// measurable. This is a refusal, not an unknown lane and not an empty area.
    /// </summary>
    public const string AreaUnmeasured = "turn.lane.refusal.area.unmeasured";
    public const string Same = "turn.lane.refusal.same";
    public static readonly System.Collections.Generic.IReadOnlyList<string> All =
    [
        AreaUnmeasured,
        Name,
        SameDisabled,
        SameIdentity,
        Same,
    ];
}

/// <summary>
/// The platform's own read of a lane seat, already weighed against the
/// authored filesystem declaration. Kept separate from TurnLaneSelectionInput
/// so selection logic stays a pure function of plain values with no store or
/// envelope dependency.
/// </summary>
public sealed record TurnLaneCandidate(
    LaneSeat Seat,
    LaneAreaFit Fit,
    LaneAreaSelector Covering,
    bool Busy,
    DateTimeOffset? LastUsedAt);

/// <summary>
/// The plain values the platform lane selector weighs for one turn.
/// </summary>
public sealed record TurnLaneSelectionInput(
    string Project,
    string Role,
    string Intent,
    PhaseCodeArea Area,
    string? RealAreaKey,
    IReadOnlyList<TurnLaneCandidate> Seats,
    IReadOnlyList<string> ProducerLanes,
    string? RealAreaFailure = null,
    ProjectAppKeys? AppKeys = null,
    string? Kind = null)
{
    /// <summary>
    /// The seat KIND this turn is looking for. An explicit seat kind always
    /// wins. Otherwise the answer is a pure function of the intent, supplied
    /// by LaneSeatKinds.
    /// </summary>
    public string SeatKind => !string.IsNullOrWhiteSpace(Kind)
        ? Kind.Trim()
        : LaneSeatKinds.ForIntent(Intent);

    /// <summary>
    /// True only when the real area was resolved without failure and its key
    /// (or, lacking one, the area's key) is the unowned key.
    /// </summary>
    public bool IsUnowned =>
        RealAreaFailure is null &&
        LaneAreaSelector.IsUnowned(RealAreaKey ?? Area.Key);
}
