using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The point-in-time lane-occupancy report <c>conductor who</c> renders: which lanes exist, which are repo-seated,
/// who holds what, each lane's live build state and each seated lane's lock. It is a VIEW, not entity state.
///
/// <para>
/// <paramref name="Total"/> is the number of rows, so <c>conductor who</c> can say "no matching lanes" versus "no
/// repo-seated lanes" without re-deriving either from the row list. <paramref name="Warnings"/> / <paramref name="WarningParts"/>
/// carry the plain / typed text of every scan finding, kept apart from the rows so a partial list is never
/// scriptable as if complete.
/// </para>
/// </summary>
public sealed record LaneOccupancyReport(IReadOnlyList<LaneOccupancyRow> Lanes, string? Filter, string? Project,
    int Total, DateTimeOffset MeasuredAt, IReadOnlyList<string>? Warnings = null, IReadOnlyList<CodedPart>? WarningParts = null);
