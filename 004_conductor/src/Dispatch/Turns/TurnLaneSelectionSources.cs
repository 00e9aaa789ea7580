/*
 * Defines TurnLaneSelectionSources, the two ways a lane came to be used: it was selected or it was
 * opened.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Persistence;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnLaneSelectionSources
{
    public const string Selected = "selected";
    public const string Opened = "opened";
}
