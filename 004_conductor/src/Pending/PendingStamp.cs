using System;
using System.Globalization;

namespace PriroTec.Conductor.Pending;

/// <summary>
/// Timestamps are written as UTC with <c>ToString("O")</c>, so the write path
/// never stores a producer's own offset. Reads are normalised to UTC as well,
/// so a row written in another offset still compares by instant.
/// </summary>
internal static class PendingStamp
{
    public static string Format(DateTimeOffset at) => at.UtcDateTime.ToString("O");

    /// <summary>
    /// Compare by instant, never by the stamp's bytes: two producers render
    /// the same moment as "Z" and "+00:00", and ordinal text then disagrees
    /// about which is later.
    /// </summary>
    public static DateTimeOffset? Parse(string? stamp) =>
        DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? at
            : null;

    public static bool Expired(string? goneAt, DateTimeOffset now) =>
        Parse(goneAt) is { } at && now - at > PendingKinds.GoneRetention;
}
