/*
 * Defines TurnReturnStatus, how a turn's return fared: delivered, journaled, dropped, not sent, or
 * unmeasured.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnReturnStatus
{
    public const string Delivered = "delivered";
    public const string Journaled = "journaled";
    public const string Dropped = "dropped";
    public const string NotSent = "not-sent";
    public const string Unmeasured = "unmeasured";
}
