using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// What the turn transcript shows: the parsed events, model usage, the skill names,
/// its size in bytes, and the driver events it can report.
/// </summary>
public sealed record TurnTranscriptSnapshot(
    TurnTranscriptParse Events,
    IReadOnlyList<TurnModelUsage> Usage,
    IReadOnlyList<string> SkillNames,
    long Bytes,
    IReadOnlySet<string> Produces)
{
    /// <summary>
    /// Returns a message saying why <paramref name="eventClass"/> can never be raised.
    /// Returns <c>null</c> when the transcript produces it.
    /// </summary>
    public string? Unproduced(string eventClass)
    {
        if (!TurnDriverEvent.All.Contains(eventClass))
            throw new ArgumentOutOfRangeException(
                nameof(eventClass), eventClass, null);
        return Produces.Contains(eventClass) ? null
            : ConductorMessages.Text("turn.driver.event#unproduced", ("event", (object)eventClass));
    }
}
