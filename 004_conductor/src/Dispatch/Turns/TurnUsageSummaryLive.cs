/*
 * Defines six string codes for turn usage messages, plus a read-only list holding each of them.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnUsageMessageCodes
{
    public const string NotRun = "turn.usage.message.not.run";
    public const string Unmeasured = "turn.usage.message.unmeasured";
    public const string Partial = "turn.usage.message.partial";
    public const string Measured = "turn.usage.message.measured";
    public const string Refused = "turn.usage.message.refused";
    public const string Live = "turn.usage.message.live";

    /// <summary>
    /// Holds the codes in declaration order; a new constant above is left out of this list unless
    /// it is added here as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        NotRun, Unmeasured, Partial, Measured, Refused, Live,
    ];
}
