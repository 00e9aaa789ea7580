/*
 * Internal enum of the scope kinds a turn can cover within a repository.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

internal enum TurnScopeKind
{
    Cone,
    Changes,
    WholeRepo,
    Region
}
