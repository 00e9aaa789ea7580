/*
 * Query values after resolution, with separate paging for groups and for cards, plus an optional
 * Group and CooledHours.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnRosterResolvedQuery(
    int? CooledHours,
    string Filter,
    int GroupLimit,
    int GroupOffset,
    int CardLimit,
    string? Group,
    int CardOffset);
