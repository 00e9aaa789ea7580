using System;
using System.Collections.Generic;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// What one turn read of a build job's state. A read that found nothing carries the reason with its code and
/// parameters rather than only as English, so it can still be rendered in the caller's language.
/// </summary>
public sealed record TurnBuildState(
    string JobId,
    BuildJobStatus? Status = null,
    int? QueuePosition = null,
    DateTimeOffset? StartedAt = null,
    BuildGateOutcome? Outcome = null,
    string? Absence = null,
    string? AbsenceCode = null,
    IReadOnlyDictionary<string, object>? AbsenceParams = null)
{
    /// <summary>A status read that found nothing, carrying why — text, code, and parameters.</summary>
    public static TurnBuildState Unread(string jobId, CodedText absence) =>
        new(jobId, Absence: absence.Text, AbsenceCode: absence.Code, AbsenceParams: absence.Params);

    public CodedText? AbsenceCoded =>
        Absence is null || AbsenceCode is null
            ? null
            : new CodedText(AbsenceCode, AbsenceParams ?? ErrorParams.Of(), Absence);
}

/// <summary>What verify settled up to the turn's reply: the job it produced, and what it said.</summary>
public sealed record TurnVerifyBuild(string JobId, string Summary, BuildJobRecord? Job = null);

/// <summary>
/// Which caller session a turn came from: the session id and pid when measured, otherwise the reason it
/// could not be measured.
/// </summary>
public sealed record TurnCallerSession(string? SessionId, int? Pid, string? Reason)
{
    public bool IsMeasured => !string.IsNullOrWhiteSpace(SessionId);

    public static TurnCallerSession Measured(string sessionId, int pid) => new(sessionId, pid, null);

    public static TurnCallerSession Unmeasured(string reason, int? pid = null) => new(null, pid, reason);
}
