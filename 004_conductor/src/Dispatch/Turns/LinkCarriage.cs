/*
 * Holds the outcome of checking whether a dependency commit reaches HEAD, plus git failure
 * details.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Verification;

namespace PriroTec.Conductor.Dispatch.Turns;

internal sealed record LinkCarriage(
    CarriageKind Kind,
    int? ResolutionPhase = null,
    string? CarriedCommit = null,
    int? ExitCode = null,
    string? Output = null)
{
    /// <summary>
    /// NotCarried and Unmeasured both yield false.
    /// </summary>
    public bool IsCarried => Kind is CarriageKind.Resolving or CarriageKind.CarriedByResolution or CarriageKind.Ancestor;
}
