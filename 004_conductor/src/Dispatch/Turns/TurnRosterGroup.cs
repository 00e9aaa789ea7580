/*
 * Totals for one roster group, plus Offset, Limit and a nullable NextOffset for paging within that
 * group.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnRosterGroup(
    string Key,
    string? Address,
    bool NoAddress,
    string Liveness,
    int Total,
    int Attention,
    int Offset,
    int Limit,
    int? NextOffset,
    int Cooled);
