/*
 * Defines TurnHarvestSource: a harvest comes either from transcript events or from a terminal
 * tail.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnHarvestSource
{
    public const string TranscriptEvents = "transcript-events";
    public const string TerminalTail = "terminal-tail";
}
