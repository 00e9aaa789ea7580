using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Closed translation-code vocabulary the usage report surface can carry
/// as the response's <c>notes</c> items. A note is translation data, never
/// English prose, and is kept separate from the error vocabulary on purpose,
/// because a note is intentionally not an error.</summary>
public static class TurnUsageReportCodes
{
    public const string Coverage = "turn.usage.report.coverage";
    public const string ModelUnattributed = "turn.usage.report.model.unattributed";
    public const string DateAxis = "turn.usage.report.date.axis";
    public const string Sorted = "turn.usage.report.sorted";
    public const string Page = "turn.usage.report.page";
    public const string SeriesNote = "turn.usage.report.series.note";
    public const string Backfill = "turn.usage.report.backfill";
    public const string BackfillListed = "turn.usage.report.backfill.listed";
    /// <summary>The response field a summary's note code parts live under.</summary>
    public const string NotesSlot = "notes";

    public static readonly IReadOnlyList<string> All =
    [
        Coverage, ModelUnattributed, DateAxis, Sorted, Page, SeriesNote, Backfill, BackfillListed,
    ];
}

/// <summary>The envelope body for either per-turn usage shape — a persisted
/// measurement outcome or a live measurement. Default JSON naming
/// (PascalCase) matches the DTO catalog.
///
/// <para>The <c>Status</c>, <c>Note</c>, <c>NoteCode</c>/<c>NoteParams</c> and
/// <c>MessageCode</c>/<c>MessageParams</c> fields are the stable coded record.
/// <c>Message</c> carries the English text and <c>MessageParts</c> carries
/// coded translation parts alongside it.</para>
///
/// <para><b>The live sibling shape</b>: a measure run while the task is still
/// in flight renders with <c>Live</c> <c>true</c> and the live message
/// prepended to its coded message.</para></summary>
public sealed record TurnUsageSummary(
    string DispatchId,
    string TurnId,
    string Status,
    string? Note,
    DateTimeOffset? MeasuredAt,
    IReadOnlyList<TurnUsageRow> Rows,
    string Message,
    bool Live = false,
    string? NoteCode = null,
    IReadOnlyDictionary<string, object?>? NoteParams = null,
    string? MessageCode = null,
    IReadOnlyDictionary<string, object?>? MessageParams = null,
    IReadOnlyList<CodedPart>? MessageParts = null)
{
    /// <summary>The key the live prefix part of a summary is carried
    /// under.</summary>
    public const string PrefixSlot = "prefix";

    /// <summary>The key a summary's note parts (such as a refusal) are carried
    /// under.</summary>
    public const string NotesSlot = "notes";

    public TurnUsageTokens Tokens => TurnUsageTotals.Sum(Rows);

    /// <summary>Creates a persisted summary from the turn ledger row's
    /// persisted usage status, note and note code.</summary>
    public static TurnUsageSummary From(
        TurnLedgerEntry entry,
        IReadOnlyList<TurnUsageRow> rows,
        TurnUsageMeasurement? refused = null)
    {
        var status = StatusMessage(entry.UsageStatus, entry.UsageNote);
        var parts = new List<CodedPart>();
        var text = status.Text;
        if (refused is not null)
        {
            // A coded refusal, with the measurement's own note code carried
            // through as a parameter rather than re-stated as English.
            var refusal = CodedText.Of(TurnUsageMessageCodes.Refused,
                ConductorMessages.Text(
                    "turn.usage.status#part.refused",
                    ("status", refused.Status),
                    ("note", refused.Note)),
                ("status", refused.Status),
                ("note", refused.Note),
                ("noteCode", refused.NoteCoded?.Code));
            text += refusal.Text;
            parts.Add(refusal.Part(NotesSlot));
        }

        return new TurnUsageSummary(
            entry.DispatchId,
            entry.TurnId,
            entry.UsageStatus,
            entry.UsageNote,
            entry.UsageMeasuredAt,
            rows,
            text,
            NoteCode: entry.UsageNoteCode,
            NoteParams: entry.UsageNoteParams,
            MessageCode: status.Code,
            MessageParams: status.Params,
            MessageParts: parts);
    }

    /// <summary>Creates the live sibling shape: a fresh measurement, never
    /// persisted. Always labeled live, its message is the live message
    /// followed by the same status message the persisted shape carries, and
    /// its only part is the live prefix under <see cref="PrefixSlot"/>.</summary>
    public static TurnUsageSummary FromLive(
        TurnLedgerEntry entry,
        TurnUsageMeasurement measurement)
    {
        var prefix = CodedText.Of(TurnUsageMessageCodes.Live,
            ConductorMessages.Text(TurnUsageMessageCodes.Live));
        var status = StatusMessage(measurement.Status, measurement.Note);
        return new TurnUsageSummary(
            DispatchId: entry.DispatchId,
            TurnId: entry.TurnId,
            Status: measurement.Status,
            Note: measurement.Note,
            MeasuredAt: measurement.MeasuredAt,
            Rows: measurement.Rows,
            Message: prefix.Text + status.Text,
            Live: true,
            NoteCode: measurement.NoteCoded?.Code,
            NoteParams: measurement.NoteCoded?.Params,
            MessageCode: status.Code,
            MessageParams: status.Params,
            MessageParts: [prefix.Part(PrefixSlot)]);
    }

    private static CodedText StatusMessage(string? status, string? note) => status switch
    {
        null => CodedText.Of(TurnUsageMessageCodes.NotRun,
            ConductorMessages.Text("turn.usage.status#not.run")),
        "unmeasured" => CodedText.Of(TurnUsageMessageCodes.Unmeasured,
            ConductorMessages.Text("turn.usage.status#unmeasured", ("note", note)), ("note", note)),
        "partial" => CodedText.Of(TurnUsageMessageCodes.Partial,
            ConductorMessages.Text("turn.usage.status#partial", ("note", note)), ("note", note)),
        _ => CodedText.Of(TurnUsageMessageCodes.Measured,
            ConductorMessages.Text("turn.usage.status#measured", ("note", note)), ("note", note)),
    };
}
