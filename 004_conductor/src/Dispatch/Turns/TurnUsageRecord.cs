using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The reason a usage line carried no timestamp at all, or one that is not a
/// date: <c>timestamp-missing</c> and <c>timestamp-invalid</c>. Never a date
/// itself; the reserved shapes by which this slice reports a line it could
/// not count into a date's sum.
/// </summary>
public static class TurnUsageUndated {
    /// Written when a usage-bearing assistant line carries no <c>timestamp</c>
    /// at all.
    public const string Missing = "timestamp-missing";

    /// Written when a <c>timestamp</c> is present but is not a date the parser
    /// can read.
    public const string Invalid = "timestamp-invalid";

    /// Every timestamp shape, missing or present-but-unparseable.
    public static readonly IReadOnlyList<string> All = [Missing, Invalid];
}

/// <summary>
/// One per-day, per-model line of the turn-usage view: the token sum for
/// everything assigned to that UTC day for that model. Grouping on the whole
/// (day, model) pair keeps a day's figure divided by model, so it can be
/// priced per model.
/// </summary>
public sealed record TurnDayModelUsage(
    string Day,
    string Model,
    long? InputTokens,
    long? OutputTokens,
    long? CacheWrite1h,
    long? CacheWrite5m,
    long? CacheRead,
    int MessageCount);

/// <summary>
/// One per-source, per-model line of a turn-usage measurement.
/// </summary>
public sealed record TurnUsageRow(
    string Source,
    string Model,
    long? InputTokens,
    long? OutputTokens,
    long? CacheWrite1h,
    long? CacheWrite5m,
    long? CacheRead,
    int MessageCount)
{
    /// Build a row for the given source from one model's usage.
    public static TurnUsageRow From(string source, TurnModelUsage u)
        => new(source, u.Model, u.InputTokens, u.OutputTokens, u.CacheWrite1h, u.CacheWrite5m, u.CacheRead, u.MessageCount);
}

/// <summary>
/// A turn-usage measurement: its status, a note explaining it, when it was
/// measured, the usage rows, and optionally the coded reason behind the note.
/// </summary>
public sealed record TurnUsageMeasurement(
    string Status,
    string Note,
    DateTimeOffset MeasuredAt,
    IReadOnlyList<TurnUsageRow> Rows,
    CodedError? NoteCoded = null)
{
    /// Build a measurement from a <see cref="CodedText"/> note, carrying the
    /// reason's code alongside the message, so a reader that needs to branch
    /// can match the code rather than the text.
    public static TurnUsageMeasurement Of(
        string status, CodedText note, DateTimeOffset measuredAt, IReadOnlyList<TurnUsageRow> rows)
        => new(status, note.Text, measuredAt, rows, note.Coded);
}

/// <summary>Reason codes carried by turn-usage notes.</summary>
public static class TurnUsageNoteCodes {
    public const string MainUnread = "turn.usage.note.main.unread";
    public const string MainEmpty = "turn.usage.note.main.empty";
    public const string SubagentsRead = "turn.usage.note.subagents.read";
    public const string SubagentsMissing = "turn.usage.note.subagents.missing";
    public const string SubagentsUnread = "turn.usage.note.subagents.unread";
    public const string Unborn = "turn.usage.note.unborn";
    public const string DriverUnproduced = "turn.usage.note.driver.unproduced";
    public const string ReplacedUnread = "turn.usage.note.replaced.unread";

    public static readonly IReadOnlyList<string> All =
    [
        MainUnread, MainEmpty,
        SubagentsRead, SubagentsMissing, SubagentsUnread,
        Unborn, DriverUnproduced, ReplacedUnread,
    ];
}
