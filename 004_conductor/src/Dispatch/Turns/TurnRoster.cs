using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;
/// <summary>
/// Reads and classifies the roster STXD emits from `stxd list --json`. STXD
/// owns what a roster IS (its sessions' process liveness and what they wait
/// on); conductor owns the framing -- each entry's file glyph and lifecycle,
/// how recently it started, and which of the two it is. The roster
/// is a snapshot: it cannot say how long a turn has truly been running or
/// when it last worked, only when it launched -- so nothing titled "WORKING"
/// or "RECENTLY COMPLETED" is derived here.
/// </summary>
public static class TurnRoster
{
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Parses the roster. STXD's stdout can carry a preamble, so the array
    /// itself is the anchor: parse from its first <c>[</c>.
    /// </summary>
    public static IReadOnlyList<TurnEntry> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        var start = json.IndexOf('[');
        if (start < 0)
        {
            throw ConductorException.Instrument(
                "turn.roster.unparsable",
                ConductorMessages.Text(
                    "turn.roster.unparsable#no.array",
                    (
                        "preview",
                        Preview(json)
                    )));
        }

        try
        {
            return JsonSerializer.Deserialize<TurnEntry[]>(json[start..], Json)
                ?? [];
        }
        catch (JsonException ex)
        {
            throw ConductorException.Instrument(
                "turn.roster.unparsable",
                $"{ex.Message} ({Preview(json)}).",
                ex);
        }
    }

    /// <summary>
    /// One roster entry, with the framing only conductor can give it: its
    /// file glyph, its lifecycle, and how recently it started. <paramref
    /// name="transcriptBytes" /> is the coordinator's own transcript,
    /// measured by the caller; it decides <c>awaiting-coordinator</c> from
    /// <c>awaiting-input</c>.
    /// </summary>
    public static TurnView Classify(
        TurnEntry entry,
        DateTimeOffset now,
        long? transcriptBytes = null,
        string? target = null)
    {
        var startedAt = DateTimeOffset.FromUnixTimeMilliseconds(
            entry.StartedAt);
        // Liveness and lifecycle.
        // Geometry is liveness, so never classify the dead: a store-written
        // lifecycle still names a session whose pid is reused or gone, and
        // classifying it as the coordinator pointed `close <pid> --force` at
        // "whoever owns it now". Dead is its own verdict.
        var live = entry is { Pid: > 0 };
        var waiting =
            string.IsNullOrWhiteSpace(entry.WaitingFor) ? null : entry.WaitingFor;
        var (lifecycle, evidence) = live
            ? entry.Status?.Trim().ToLowerInvariant() switch
            {
                "busy" => ("running", TurnEvidence.Of(
                    "turn.standing.evidence.busy",
                    ConductorMessages.Text(
                        "turn.standing.evidence#busy",
                        ("pid", entry.Pid)),
                    ("pid", entry.Pid))),
                "waiting" => ("awaiting-local-prompt", TurnEvidence.Of(
                    "turn.standing.evidence.waiting",
                    ConductorMessages.Text(
                        "turn.standing.evidence#waiting",
                        ("pid", entry.Pid))
                    + (waiting is null
                        ? ConductorMessages.Text(
                            "turn.standing.evidence#part.waiting.for.empty")
                        : $" (waitingFor: {waiting})"),
                    ("pid", entry.Pid),
                    ("waitingFor", waiting))),
                "idle" => IdleDistinction(entry.Pid, transcriptBytes),
                _ => ("awaiting-input", TurnEvidence.Of(
                    "turn.standing.evidence.status.unread",
                    ConductorMessages.Text(
                        "turn.standing.evidence#status.unread",
                        ("pid", entry.Pid),
                        ("status",
                            entry.Status
                            ?? ConductorMessages.Text(
                                "turn.standing.evidence#part.status.none"))),
                    ("pid", entry.Pid),
                    ("status", entry.Status))),
            }
            : ("cooled", TurnEvidence.Of(
                "turn.standing.evidence.cooled",
                ConductorMessages.Text(
                    "turn.standing.evidence#cooled",
                    (
                        "state",
                        entry.State
                        ?? ConductorMessages.Text(
                            "turn.standing.evidence#part.state.unknown")
                    )),
                ("state", entry.State)));

        return new TurnView(
            entry.Id,
            entry.SessionId,
            entry.Name,
            entry.Cwd,
            entry.Kind,
            lifecycle,
            evidence.Text.Text,
            startedAt,
            Math.Round((now - startedAt).TotalHours, 1),
            live,
            LaneOf(entry.Cwd),
            transcriptBytes,
            target,
            TurnWorktreeKey.Normalize(entry.Cwd)).WithEvidence(evidence);
    }

    private static (string Lifecycle, TurnEvidence Evidence) IdleDistinction(
        int? pid,
        long? transcriptBytes)
    {
        if (transcriptBytes is null)
        {
            return ("awaiting-coordinator", TurnEvidence.Of(
                "turn.standing.evidence.idle.unmeasured",
                ConductorMessages.Text(
                    "turn.standing.evidence#idle.unmeasured",
                    ("pid", pid)),
                ("pid", pid)));
        }

        if (transcriptBytes.Value > 0)
        {
            return ("awaiting-coordinator", TurnEvidence.Of(
                "turn.standing.evidence.idle.worked",
                ConductorMessages.Text(
                    "turn.standing.evidence#idle.worked",
                    ("pid", pid),
                    ("bytes", transcriptBytes.Value)),
                ("pid", pid),
                ("bytes", transcriptBytes.Value)));
        }

        var missing = transcriptBytes.Value == -1;
        return ("idle", TurnEvidence.Of(
            missing
                ? "turn.standing.evidence.idle.unborn.missing"
                : "turn.standing.evidence.idle.unborn.empty",
            ConductorMessages.Text(
                "turn.standing.evidence#idle.unborn",
                (
                    "pid",
                    pid
                ),
                (
                    "transcript",
                    missing
                        ? ConductorMessages.Text(
                            "turn.standing.evidence#part.transcript.missing")
                        : ConductorMessages.Text(
                            "turn.standing.evidence#part.transcript.empty")
                )),
            ("pid", pid)));
    }

    /// <summary>
    /// A session's prepared worktree names its lane: conductor creates those
    /// as cwd = <c>…/.git/think/prepare/&lt;prepare-&lt;laneKey&gt;&gt;</c>
    /// (PrepareRequests). STXD predates the behavioral-target model and never
    /// reported a lane, so the roster left every prepared session unrouted.
    /// Decodes the lane from the worktree's own name; null when the cwd is not
    /// a prepare worktree.
    /// </summary>
    public static string? LaneOf(string? cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd))
        {
            return null;
        }

        var leaf = cwd.TrimEnd('/', '\\')
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault();
        const string Prefix = "prepare-";
        return leaf is not null && leaf.StartsWith(Prefix, StringComparison.Ordinal) && leaf.Length > Prefix.Length
            ? leaf[Prefix.Length..]
            : null;
    }

    private static string Preview(string text) => text.Length <= 120
        ? text.Trim()
        : text[..120].Trim() + "...";
}
/// <summary>
/// One raw roster entry, exactly as STXD emits it.
/// </summary>
public sealed record TurnEntry(
    string Id,
    string SessionId,
    string Name,
    string Cwd,
    string Kind,
    long StartedAt,
    string? State = null,
    string? Status = null,
    string? WaitingFor = null,
    int? Pid = null);
