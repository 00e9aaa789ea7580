/*
 * Defines TurnCloser, strings naming what closed a turn: close_turn, a conductor sweep, or a
 * conductor launch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnCloser
{
    public const string CloseTurn = "close_turn";
    public const string Sweep = "conductor-sweep";
    public const string Launch = "conductor-launch";
}
