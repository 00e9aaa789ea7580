using System.Security.Cryptography;
using System.Text;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Derives a worker turn's Claude Code session name. Copilot has no name concept and reports
/// no name.
/// </summary>
public static class TurnSessionName
{
    /// <summary>Claude Code's documented session-name limit.</summary>
    public const int MaxLength = 48;

    /// <summary>Lowercase hex characters that identify a lane after its readable text is cut.</summary>
    public const int LaneHashLength = 8;

    /// <summary>Marks a name whose lane text was removed to identify the turn and phase.</summary>
    public const string ShortenedMarker = "--";

    /// <summary>
    /// The readable task name for a task phase. The operator-governed lane is carried intact unless the
    /// whole name exceeds <see cref="MaxLength" />; in that case the lane segment is cut to a readable
    /// prefix and identified by the stable lane hash.
    /// </summary>
    public static string Derive(string taskRef, int phaseNumber, string lane)
    {
        if (string.IsNullOrWhiteSpace(taskRef))
        {
            throw ConductorException.Rejected("turn.name.task.ref.missing", ConductorMessages.Text("turn.name.task.ref.missing"));
        }

        if (phaseNumber <= 0)
        {
            throw ConductorException.Rejected("turn.name.phase.invalid", ConductorMessages.Text("turn.name.phase.invalid", ("phase", phaseNumber)));
        }

        if (string.IsNullOrWhiteSpace(lane))
        {
            throw ConductorException.Rejected("turn.name.lane.missing", ConductorMessages.Text("turn.name.lane.missing"));
        }

        return Bounded($"{Slug(taskRef)}-f{phaseNumber}", Slug(lane));
    }

    /// <summary>
    /// The readable issue name for one issue-worker work unit. <paramref name="workOrdinal" /> is
    /// the unit's one-based position; claim/release have no name of their own, so the work turn
    /// names every turn of that unit.
    /// </summary>
    public static string DeriveIssue(string issueRef, int workOrdinal, string lane)
    {
        if (string.IsNullOrWhiteSpace(issueRef))
        {
            throw ConductorException.Rejected("turn.name.issue.ref.missing", ConductorMessages.Text("turn.name.issue.ref.missing"));
        }

        if (workOrdinal <= 0)
        {
            throw ConductorException.Rejected("turn.name.work.invalid", ConductorMessages.Text("turn.name.work.invalid", ("ordinal", workOrdinal)));
        }

        if (string.IsNullOrWhiteSpace(lane))
        {
            throw ConductorException.Rejected("turn.name.lane.missing", ConductorMessages.Text("turn.name.lane.missing"));
        }

        return Bounded($"{Slug(issueRef)}-w{workOrdinal}", Slug(lane));
    }

    private static string Bounded(string record, string lane)
    {
        var full = $"{record}-{lane}";
        if (full.Length <= MaxLength)
        {
            return full;
        }

        // The stable lane hash marks the cut name as lane-bearing, so its characters are reserved
        // from the readable-lane budget.
        var available = MaxLength - record.Length - 1 - ShortenedMarker.Length - LaneHashLength;
        var prefix = available <= 0 ? "" : lane[..Math.Min(available, lane.Length)].TrimEnd('-');
        if (prefix.Length == 0)
        {
            throw ConductorException.Rejected(
                "turn.name.too.long",
                ConductorMessages.Text(
                    "turn.name.too.long",
                    ("length", full.Length),
                    ("max", MaxLength),
                    ("name", full),
                    ("record", record),
                    ("recordLength", record.Length)));
        }

        return $"{record}-{prefix}{ShortenedMarker}{LaneHash(lane)}";
    }

    private static string LaneHash(string lane) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(lane))).Substring(0, LaneHashLength);

    private static string Slug(string value)
    {
        var identity = new StringBuilder(value.Length);
        var text = value.Trim().ToLowerInvariant();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsAsciiLetterOrDigit(c))
            {
                identity.Append(c);
            }
            else if (identity.Length > 0 && identity[^1] != '-')
            {
                identity.Append('-');
            }
        }

        return identity.ToString().Trim('-');
    }
}
