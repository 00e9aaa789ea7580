/*
 * Extends transcript records with session-level results: usage per day and model, undated counts,
 * recent ids, the working directory, and first and last activity. Restore reloads all of these in
 * one call, so accumulation can continue from saved state.
 */
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnSessionUsageRecords : ITurnTranscriptRecords
{
    IReadOnlyList<TurnDayModelUsage> Usage { get; }

    IReadOnlyDictionary<string, int> Undated { get; }

    IReadOnlyList<string> RecentIds { get; }

    string? Cwd { get; }

    DateTimeOffset? FirstActivityAt { get; }

    DateTimeOffset? LastActivityAt { get; }

    void Restore(
        IReadOnlyList<TurnDayModelUsage> totals,
        IReadOnlyDictionary<string, int> undated,
        IEnumerable<string> recentIds,
        string? cwd,
        DateTimeOffset? first,
        DateTimeOffset? last);
}
