/*
 * Records for a transcript file, the result of listing a source, and a per-source scan summary
 * with file and failure counts.
 */
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

public sealed record SessionTranscriptFile(
    string Path,
    string SessionId,
    string Kind,
    long Length,
    DateTimeOffset ModifiedAt);

public sealed record SessionTranscriptListing(
    string Status,
    IReadOnlyList<SessionTranscriptFile> Files,
    string? Reason = null)
{
    /// <summary>
    /// The status strings these factories use match SessionTranscriptSourceStatus. That class also
    /// defines Pending, which no factory here produces.
    /// </summary>
    public static SessionTranscriptListing Scanned(IReadOnlyList<SessionTranscriptFile> files) =>
        new("scanned", files);
    /// <summary>
    /// Only Scanned carries files; every other factory returns an empty list. Unmeasured and Off
    /// also carry a reason, while NoRoot carries none.
    /// </summary>
    public static SessionTranscriptListing NoRoot() =>
        new("no-root", Array.Empty<SessionTranscriptFile>());
    public static SessionTranscriptListing Unmeasured(string reason) =>
        new("unmeasured", Array.Empty<SessionTranscriptFile>(), reason);
    public static SessionTranscriptListing Off(string reason) =>
        new("off", Array.Empty<SessionTranscriptFile>(), reason);
}

public sealed record SessionTranscriptSourceScan(
    string Source,
    string Status,
    int Files,
    int Failed,
    string? Reason,
    DateTimeOffset? ScannedAt);
