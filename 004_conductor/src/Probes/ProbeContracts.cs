/*
 * Defines the codes and notes for blocked probe runs, a rejection that wraps a ConductorError with
 * optional extra fields, and a result type that holds either a value or a rejection. A value or a
 * ProbeRejection converts implicitly into ProbeOutcome<T>. Map passes a rejection through
 * unchanged. ProbeHttp then either answers 200/202 with the value or throws a ConductorException
 * carrying the rejection's extensions. ProbeOutcomeMapper converts probe-suite runbook outcome
 * classes and axis ids into the register's labels.
 */
using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Probe çalıştırmasını engelleyen durumların sabit kodları ve bu kodlarla kurulan notlar.
/// </summary>
public static class ProbeBlockCodes
{
    public const string ScenarioUnread = "probe.run.blocked.scenario.unread";

    public const string GpuBusy = "probe.run.blocked.gpu.busy";

    public const string LoadStatus = "probe.run.blocked.load.status";

    public const string LoadFailed = "probe.run.blocked.load.failed";

    public const string EvidenceDir = "probe.run.blocked.evidence.dir";

    /// <summary>
    /// Unlike the five codes above, this one does not share the "probe.run.blocked." prefix.
    /// </summary>
    public const string ScreenUnwired = "probe.screen.unwired";

    /// <summary>
    /// The error text goes both into the message template and into the structured field, so callers
    /// can read it without parsing the message.
    /// </summary>
    public static CodedNote ScenarioUnreadNote(string error) => ProbeNotes.Note(CodedText.Of(
        ScenarioUnread,
        ConductorMessages.Text("probe.run.blocked#scenario.unread", ("error", error)),
        ("error", error)));

    public static CodedNote GpuBusyNote() => ProbeNotes.Note(CodedText.Of(GpuBusy, ConductorMessages.Text("probe.run.blocked#gpu.busy")));

    /// <summary>
    /// The message is built inline rather than through ConductorMessages, so this note's text is
    /// the same literal whatever ConductorMessages.Text returns.
    /// </summary>
    public static CodedNote LoadStatusNote(string status) => ProbeNotes.Note(
        CodedText.Of(LoadStatus, $"status != loaded: {status}", ("status", status)));

    public static CodedNote LoadFailedNote(string error) => ProbeNotes.Note(CodedText.Of(
        LoadFailed,
        ConductorMessages.Text("probe.run.blocked#load.failed", ("error", error)),
        ("error", error)));

    public static CodedNote EvidenceDirNote(string error) => ProbeNotes.Note(CodedText.Of(
        EvidenceDir,
        ConductorMessages.Text("probe.run.blocked#evidence.dir", ("error", error)),
        ("error", error)));

    /// <summary>
    /// The code constant itself doubles as the ConductorMessages key, while the other notes use
    /// "probe.run.blocked#..." keys.
    /// </summary>
    public static CodedNote ScreenUnwiredNote(string kind) => ProbeNotes.Note(CodedText.Of(
        ScreenUnwired,
        ConductorMessages.Text(ScreenUnwired, ("kind", kind)),
        ("kind", kind)));

    /// <summary>Blocked kodlarının tam listesi.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        ScenarioUnread, GpuBusy, LoadStatus, LoadFailed, EvidenceDir, ScreenUnwired,
    ];
}

/// <summary>
/// Probe admission'ın red paketi: hata ve isteğe bağlı ek alanlar.
/// </summary>
public sealed record ProbeRejection(
    ConductorError Error,
    IReadOnlyDictionary<string, object>? Extensions = null)
{
    public string Code => Error.Code;

    public ConductorErrorKind Kind => Error.Kind;

    public static ProbeRejection Invalid(string code, string message, object? fields = null)
        => new(ConductorError.Rejected(code, message), Fields(fields));

    public static ProbeRejection NotFound(string code, string message, object? fields = null)
        => new(ConductorError.NotFound(code, message), Fields(fields));

    public static ProbeRejection Conflict(string code, string message, object? fields = null)
        => new(ConductorError.Conflict(code, message), Fields(fields));

    /// <summary>
    /// "Unavailable" is backed by the Instrument error kind, so Kind reports Instrument for these
    /// rejections.
    /// </summary>
    public static ProbeRejection Unavailable(string code, string message, object? fields = null)
        => new(ConductorError.Instrument(code, message), Fields(fields));

    /// <summary>
    /// Extensions is copied onto the exception so the extra fields go with the error when ProbeHttp
    /// throws it.
    /// </summary>
    public ConductorException ToException()
        => new(Error)
        {
            Extensions = Extensions,
        };

    /// <summary>
    /// Reads the public properties of an anonymous object by reflection; new { status = "idle" }
    /// gives {"status": "idle"}, and a null argument gives a null dictionary rather than an empty
    /// one.
    /// </summary>
    private static IReadOnlyDictionary<string, object>? Fields(object? fields)
    {
        var bag = fields;
        return bag is null ? null : bag.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(bag)!);
    }
}

/// <summary>
/// Success is decided only by Rejection being null; instances are created solely through the two
/// implicit conversions.
/// </summary>
public sealed class ProbeOutcome<T>
{
    private ProbeOutcome(T? value, ProbeRejection? rejection)
    {
        Value = value;
        Rejection = rejection;
    }

    public T? Value { get; }

    public ProbeRejection? Rejection { get; }

    /// <summary>
    /// On rejection the projection is never called, and the same rejection is rewrapped as
    /// ProbeOutcome&lt;TOut&gt; through the implicit operator.
    /// </summary>
    public ProbeOutcome<TOut> Map<TOut>(Func<T, TOut> project)
        => Rejection is null ? project(Value!) : Rejection;

    /// <summary>
    /// A null value still counts as success, because only the rejection conversion sets Rejection.
    /// </summary>
    public static implicit operator ProbeOutcome<T>(T value) => new(value, null);

    public static implicit operator ProbeOutcome<T>(ProbeRejection rejection) => new(default, rejection);
}

/// <summary>Sonucu HTTP yanıtına indirger; red durumunda <see cref="ConductorException" /> fırlatılır.</summary>
public static class ProbeHttp
{
    public static IResult Ok<T>(ProbeOutcome<T> outcome)
        => outcome.Rejection is { } rejection ? throw rejection.ToException() : Results.Ok(outcome.Value!);

    /// <summary>
    /// The location callback runs only on success and derives the Location header from the produced
    /// value.
    /// </summary>
    public static IResult Accepted<T>(ProbeOutcome<T> outcome, Func<T, string> location)
        => outcome.Rejection is { } rejection ? throw rejection.ToException() : Results.Accepted(location(outcome.Value!), outcome.Value!);
}

/// <summary>Ölçüm yolu (probe-suite) ile admission (Conductor) arasındaki köprü.</summary>
public static class ProbeOutcomeMapper
{
    /// <summary>Sonuç sınıfının register'daki karşılığı; bilinmeyen değerde <c>null</c>.</summary>
    public static string? ToRegisterClass(RunbookOutcomeClass outcome) => outcome switch
    {
        RunbookOutcomeClass.Pass => "GECER",
        RunbookOutcomeClass.Measurement => "OLCULDU",
        RunbookOutcomeClass.Fail => "RED-E",
        RunbookOutcomeClass.PreExecutionBlock => "RED-PRE",
        RunbookOutcomeClass.Blocked => "KOSULAMADI",
        RunbookOutcomeClass.NotRun => "KOSULMADI",
        _ => null,
    };

    /// <summary>Ölçüm eksenini register'daki kanonik kimliğe normalize eder.</summary>
    public static string? ToRegisterAxis(string axisId) => MeasurementAxisIds.Normalize(axisId);
}
