/*
 * The four outcomes of sending a turn summary: accepted, forbidden, rejected, or unavailable.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public enum TurnSummarySendOutcome
{
    Accepted,
    Forbidden,
    Rejected,
    Unavailable
}
