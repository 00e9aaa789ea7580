/*
 * Immutable records for turn dispatch: aggregated permission-denial entries, a guard naming its
 * holder, and a sweep report of closed items, warnings, failures and roster warnings.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Project and Lane default to null, so callers may omit them.
/// </summary>
public sealed record TurnPermissionDenialItem(
    string Rule,
    string Class,
    string NoteCode,
    IReadOnlyDictionary<string, object> NoteParams,
    string Tool,
    int Count,
    IReadOnlyList<string> Turns,
    string LastAt,
    string Sample,
    string Project = null,
    string Lane = null);

internal sealed record TurnSweepGuard(string HeldBy);


public sealed record TurnSweepReport(
    IReadOnlyList<string> Closed,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Failures,
    IReadOnlyList<string> RosterWarnings);
