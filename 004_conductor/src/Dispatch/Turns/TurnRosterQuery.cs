/*
 * Carries optional roster filter and paging settings; any argument that is left out stays null.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnRosterQuery(
    int? CooledHours = null,
    bool? CooledAll = null,
    string? Filter = null,
    int? GroupLimit = null,
    int? GroupOffset = null,
    int? CardLimit = null,
    string? Group = null,
    int? CardOffset = null);
