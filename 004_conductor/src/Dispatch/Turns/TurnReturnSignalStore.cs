/*
 * The three results of acknowledging a return signal: acknowledged, already read, or not found.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnReturnSignalAckStatus
{
    public const string Acknowledged = "acknowledged";
    public const string AlreadyRead = "already-read";
    public const string NotFound = "not-found";
}
