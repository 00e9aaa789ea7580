/*
 * One page of roster groups with its own Offset, Limit and nullable NextOffset; Group is null when
 * left out.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnRosterGroupPage(
    IReadOnlyList<TurnRosterGroup> Groups,
    int Total,
    int Offset,
    int Limit,
    int? NextOffset,
    string? Group = null);
