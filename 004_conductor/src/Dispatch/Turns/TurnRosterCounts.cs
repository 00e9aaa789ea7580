/*
 * Immutable record of five integer tallies, compared by value rather than by reference.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnRosterCounts(int All, int Attention, int Running, int Waiting, int Cooled);
