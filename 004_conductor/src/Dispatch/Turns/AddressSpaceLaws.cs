/*
 * Rejects calls that name a retired argument for a turn operation: a nested lookup maps operation,
 * then argument name, to a factory that builds the rejection thrown by Reject. Both retired
 * entries share one error code and differ only in message text.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

using System;
using System.Collections.Generic;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

/// <summary>
/// Arguments that turn operations no longer accept. Naming one of them on the listed
/// operation is rejected with the retired argument's own error.
/// </summary>
public static class TurnRetiredArguments
{
    public const string LaneOverrideRetiredCode = "turn.lane.override.retired";

    /// <summary>
    /// Operation keys match case-sensitively but argument keys ignore case, so "LANE" on
    /// dispatch_turn is still rejected; factories make a fresh exception per throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, Func<ConductorException>>> Table =
        new Dictionary<string, IReadOnlyDictionary<string, Func<ConductorException>>>(StringComparer.Ordinal)
        {
            ["dispatch_turn"] = new Dictionary<string, Func<ConductorException>>(StringComparer.OrdinalIgnoreCase)
            {
                ["lane"] = LaneOverrideRetired
            },
            ["dispatch_issue_turn"] = new Dictionary<string, Func<ConductorException>>(StringComparer.OrdinalIgnoreCase)
            {
                ["lane"] = IssueLaneRetired
            }
        };

    /// <summary>
    /// An unlisted operation returns before the names are enumerated; otherwise the first retired
    /// name in enumeration order throws and later names are never checked.
    /// </summary>
    public static void Reject(string operation, IEnumerable<string> argumentNames)
    {
        if (!Table.TryGetValue(operation, out var retired))
            return;
        foreach (var name in argumentNames)
            if (retired.TryGetValue(name, out var make))
                throw make();
    }

    private static ConductorException LaneOverrideRetired() =>
        ConductorException.Rejected(
            LaneOverrideRetiredCode,
            ConductorMessages.Text(LaneOverrideRetiredCode),
            null,
            null);

    /// <summary>
    /// Callers that branch on the error code cannot tell this case from the dispatch_turn one; only
    /// the "#issue" message key differs.
    /// </summary>
    private static ConductorException IssueLaneRetired() =>
        ConductorException.Rejected(
            LaneOverrideRetiredCode,
            ConductorMessages.Text("turn.lane.override.retired#issue"),
            null,
            null);
}
