/*
 * Declares immutable records for phase data: a review with its rule violations, a list of phase
 * questions with summary counts, each question's verdict and optional measurement, and a request
 * to take over a phase. PhaseQuestion also holds the string constants for question kinds, answer
 * owners and verdicts.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;


namespace PriroTec.Conductor.Dispatch.Clients;

public sealed record PhaseReview(
    string Result,
    string Summary,
    IReadOnlyList<PhaseReviewViolation> Violations,
    string? ReviewedAt = null,
    long? Id = null);

public sealed record PhaseReviewViolation(
    string RuleId,
    string Severity,
    string Description,
    bool Resolved);

public sealed record PhaseQuestionList(
    int Total,
    int Unanswered,
    int UnansweredBlocking,
    IReadOnlyList<PhaseQuestion> Questions);

public sealed record PhaseQuestion(
    int Ordinal,
    string Kind,
    bool Blocking,
    string AnswerOwner,
    string? AnsweredAt = null,
    string? Verdict = null,
    PhaseQuestionMeasurement? Measurement = null)
{
    public const string VerificationKind = "verification";
    public const string HumanPrincipal = "human-principal";
    public const string ReviewerIdentity = "reviewer-identity";

    public const string Dogrulandi = "DOGRULANDI";
    public const string Dogrulanmadi = "DOGRULANMADI";
    public const string Kosullu = "KOSULLU";
    public const string Olculmedi = "OLCULMEDI";

    /// <summary>
    /// Holds the four verdict constants in declaration order as a read-only list, for callers that
    /// need to enumerate or check all the allowed verdicts.
    /// </summary>
    public static readonly IReadOnlyList<string> Verdicts =
    [
        Dogrulandi,
        Dogrulanmadi,
        Kosullu,
        Olculmedi,
    ];

    /// <summary>
    /// A question counts as open when AnsweredAt is null, empty or only whitespace, so a blank
    /// timestamp is treated the same as no answer.
    /// </summary>
    public bool IsOpen => string.IsNullOrWhiteSpace(AnsweredAt);
}

public sealed record PhaseQuestionMeasurement(
    string? MeasuredIdentityKey = null,
    string? MeasuredAt = null);
public sealed record PhaseTakeOverRequest(
    string Project,
    string TaskRef,
    int PhaseNumber,
    string Reason,
    string HolderRoot);
