using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Turns
{
    /// <summary>Outcome of a fallback switch request.</summary>
    internal sealed record FallbackSwitch(
        TurnExecutionProfile Profile,
        IReadOnlyList<string> Refreshed,
        IReadOnlyList<string> Warnings);
}
