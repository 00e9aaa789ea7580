/*
 * Defines the two states of a revive candidate: closed or cooled.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Settings;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnReviveCandidateStates
{
    public const string Closed = "closed";
    public const string Cooled = "cooled";
}
