/*
 * Internal enum of the carriage kinds a subagent resolution can take.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

internal enum CarriageKind
{
    Ancestor,
    CarriedByResolution,
    Resolving,
    NotCarried,
    Unmeasured
}
