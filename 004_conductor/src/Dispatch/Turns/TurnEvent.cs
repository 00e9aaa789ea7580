/*
 * Defines the closed sets of turn event kinds and standing evidence codes, and turns a caller's
 * kind filter into a validated set. It also holds the records that carry transcript parse results
 * and execution errors. TurnExecutionFailureWatch is shared, thread-safe state for transcript
 * scans. A caller brackets each scan with TryBegin and End, checks SeenClean before reading, and
 * calls MarkClean after a scan that finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Transcript'teki tur olay sınıfları. Kapalı küme;
/// filtre bilinmeyen değer verilince (yazım hatası) sessizce boş liste dönmesin diye
/// <see cref="PriroTec.Conductor.Errors.ConductorException.Rejected"/> ile reddedilir.
/// </summary>
public static class TurnEventKind
{
    public const string ToolCall = "tool-call";
    public const string ToolError = "tool-error";
    public const string PermissionDenial = "permission-denial";
    public const string SendOk = "send-ok";
    public const string SendFailed = "send-failed";
    public const string SendUnmeasured = "send-unmeasured";
    public const string MessageQueue = "message-queue";
    public const string TurnEnd = "turn-end";

    /// <summary>Çalışma zamanı bozulması.</summary>
    public const string ExecutionError = "execution-error";

    /// <summary>
    /// ParseFilter checks requested kinds against this list, and the list's order is the order
    /// shown in the "allowed" part of the rejection message.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [
            ToolCall,
            ToolError,
            PermissionDenial,
            SendOk,
            SendFailed,
            SendUnmeasured,
            MessageQueue,
            TurnEnd,
            ExecutionError,
        ];

    /// <summary>Sorun sayılan olay sınıfları.</summary>
    public static readonly IReadOnlyList<string> Problems =
        [
            ToolError,
            PermissionDenial,
            SendFailed,
            SendUnmeasured,
            ExecutionError,
        ];

    /// <summary>
    /// Each element may hold several comma-separated kinds, and case is folded. For example
    /// ["Tool-Call, send-ok", null, " "] gives {"tool-call", "send-ok"}. A null result means no
    /// filter; a set that is returned is never empty.
    /// </summary>
    public static IReadOnlySet<string>? ParseFilter(IEnumerable<string>? kinds)
    {
        // Null elements become empty strings, and empty or whitespace-only pieces are dropped, so
        // input made only of blanks and commas counts as no request.
        var requested = (kinds ?? Array.Empty<string>())
            .SelectMany(k => (k ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(k => k.ToLowerInvariant())
            .ToList();
        // Null, rather than an empty set, keeps "no filter given" apart from a filter that would
        // match nothing.
        if (requested.Count == 0)
        {
            return null;
        }

        // All unknown values are reported at once, each only once, joined as 'a', 'b' inside the
        // message.
        var unknown = requested.Where(k => !All.Contains(k)).Distinct().ToList();
        if (unknown.Count > 0)
        {
            throw ConductorException.Rejected(
                "turn.events.kind.invalid",
                ConductorMessages.Text(
                    "turn.events.kind.invalid",
                    ("value", string.Join("', '", unknown)),
                    ("allowed", string.Join(" | ", All))));
        }

        // Repeated kinds collapse here. Ordinal comparison is enough because every value was
        // already lowercased.
        return requested.ToHashSet(StringComparer.Ordinal);
    }
}

/// <summary>Tek bir tur olayı — transcript'teki ham kayıttan.</summary>
public sealed record TurnEvent(
    int Seq,
    int Line,
    string Kind,
    string? Timestamp = null,
    string? Tool = null,
    string? Detail = null,
    string? Subject = null);

/// <summary>Bir olay sınıfının sayısı.</summary>
public sealed record TurnEventCount(string Kind, int Count);

/// <summary>Transcript okumanın sonucu — parça kaybolmaz, sayılır.</summary>
public sealed record TurnTranscriptParse(
    IReadOnlyList<TurnEvent> Events,
    int RecordCount,
    int UnparsedLines,
    string? LastStopReason,
    TurnExecutionError? LastExecutionError = null,
    TurnMainTail? MainTail = null,
    IReadOnlyList<TurnUserInput>? MainInputs = null);

/// <summary>
/// Çalışma bozulması taramasının durumu — temiz bulunan transcript'ler, koşan
/// taramalar ve not edilen engeller.
/// </summary>
public sealed class TurnExecutionFailureWatch
{
    /// <summary>
    /// Maps a transcript key to its byte length at the last scan that found it clean.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> clean =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Used as a set of dispatch ids with a scan in progress; the byte value is never read.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> inFlight =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keeps only the latest blocker per dispatch. Noting a different blocker replaces the old one,
    /// so the earlier blocker counts as unnoted again.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> notedBlocker =
        new(StringComparer.Ordinal);

    /// <summary>Son taramada kirli çıkmayan bayt sayısı aynıysa dosya o taramadan bu yana
    /// değişmemiş demektir — yeniden okunmadan geçilir.</summary>
    public bool SeenClean(string key, long? transcriptBytes) =>
        transcriptBytes is { } b && clean.TryGetValue(key, out var seen) && seen == b;

    /// <summary>Temiz çıktığını not eder — bayt sayısı durduğu kadar taramaz.</summary>
    public void MarkClean(string key, long? transcriptBytes)
    {
        // A null size is not recorded. SeenClean is also false for null, so a transcript of
        // unknown size is scanned every time.
        if (transcriptBytes is { } b)
        {
            clean[key] = b;
        }
    }

    /// <summary>Bu tur için bir tarama zaten koşuyorsa çakışan ikinci tarama atlanır.</summary>
    public bool TryBegin(string dispatchId) => inFlight.TryAdd(dispatchId, 0);

    /// <summary>
    /// Must follow a successful TryBegin for the same id. If it is skipped, every later TryBegin
    /// for that dispatch returns false. Removing an id that is not present does nothing.
    /// </summary>
    public void End(string dispatchId) => inFlight.TryRemove(dispatchId, out _);

    /// <summary>Bu tur için bu engel daha önce işlendi mi — eş zamanlı taramalar iki kez not etmesin.</summary>
    public bool BlockerNoted(string dispatchId, string blocker) =>
        string.Equals(notedBlocker.GetValueOrDefault(dispatchId), blocker, StringComparison.Ordinal);

    /// <summary>
    /// Plain overwrite, so this is last-writer-wins when concurrent scans note different blockers.
    /// </summary>
    public void MarkBlockerNoted(string dispatchId, string blocker) => notedBlocker[dispatchId] = blocker;
}

/// <summary>Tur çalışırken görülen bozulma.</summary>
public sealed record TurnExecutionError(
    string Error,
    int? ApiErrorStatus,
    string? Text,
    int Line)
{
    public const string Code = "turn.execution.failed";

    /// <summary>
    /// Error "overloaded", status 529, Text null gives "overloaded 529: olculemedi". With no
    /// status, the space and number are left out.
    /// </summary>
    public string Describe() =>
        Error + (ApiErrorStatus is { } status ? $" {status}" : "") + ": " + (Text ?? "olculemedi");
}

/// <summary>Tur duruşu kanıt kodlarının kapalı kümesi.</summary>
public static class TurnEvidenceCodes
{
    public const string Busy = "turn.standing.evidence.busy";
    public const string Waiting = "turn.standing.evidence.waiting";
    public const string StatusUnread = "turn.standing.evidence.status.unread";
    public const string Cooled = "turn.standing.evidence.cooled";
    public const string IdleUnmeasured = "turn.standing.evidence.idle.unmeasured";
    public const string IdleWorked = "turn.standing.evidence.idle.worked";
    public const string IdleUnbornMissing = "turn.standing.evidence.idle.unborn.missing";
    public const string IdleUnbornEmpty = "turn.standing.evidence.idle.unborn.empty";
    public const string AwaitingBirth = "turn.standing.evidence.awaiting.birth";
    public const string AwaitingBuildNoJob = "turn.standing.evidence.awaiting.build.no.job";
    public const string AwaitingBuildUnread = "turn.standing.evidence.awaiting.build.unread";
    public const string AwaitingBuildQueued = "turn.standing.evidence.awaiting.build.queued";
    public const string AwaitingBuildRunning = "turn.standing.evidence.awaiting.build.running";
    public const string AwaitingBuildFinished = "turn.standing.evidence.awaiting.build.finished";
    public const string BuildMissing = "turn.build.state.missing";
    public const string BuildUnreadable = "turn.build.state.unreadable";

    /// <summary>
    /// Holds the sixteen constants above in declaration order. AbsenceSlot is not part of this set.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Busy,
        Waiting,
        StatusUnread,
        Cooled,
        IdleUnmeasured,
        IdleWorked,
        IdleUnbornMissing,
        IdleUnbornEmpty,
        AwaitingBirth,
        AwaitingBuildNoJob,
        AwaitingBuildUnread,
        AwaitingBuildQueued,
        AwaitingBuildRunning,
        AwaitingBuildFinished,
        BuildMissing,
        BuildUnreadable,
    ];

    public const string AbsenceSlot = "absence";
}
