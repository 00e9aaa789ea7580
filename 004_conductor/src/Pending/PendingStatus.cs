/*
 * Turns the pending-queue source's rows, summaries and errors into the pending view for a project.
 * IsSourceFailure decides whether an exception counts as a source failure. From or FromEndpoint
 * then turns it, through the shared problem mapping, into a redacted failure that a
 * PendingSourceState can carry. PendingProjection maps queue rows to PendingItems and ages each
 * one in whole hours against a single readAt, so every item in a view shares one baseline.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Mvc;

namespace PriroTec.Conductor.Pending;

public sealed record PendingSourceFailure(
    string Code,
    string Message,
    int? UpstreamStatus,
    string? UpstreamCode,
    IReadOnlyDictionary<string, object?>? Params = null)
{
    public const string EndpointMissingCode = "pending.endpoint.missing";

    /// <summary>
    /// Upstream-kind conductor errors and HTTP request errors always count as source failures. A
    /// TaskCanceledException counts only when it wraps a TimeoutException and the caller's token is
    /// not cancelled. Every other exception returns false.
    /// </summary>
    public static bool IsSourceFailure(Exception ex, CancellationToken cancellationToken)
    {
        return ex switch
        {
            ConductorException { Kind: ConductorErrorKind.Upstream } => true,
            HttpRequestException => true,
            // An upstream timeout cancels its own HTTP request; a caller
            // cancellation carries the request token and rethrows instead.
            TaskCanceledException { InnerException: TimeoutException } => !cancellationToken.IsCancellationRequested,
            _ => false,
        };
    }

    public static PendingSourceFailure From(Exception ex)
    {
        // The problem mapping keeps code and message in line with the error handler. A missing
        // title falls back to the generic upstream code. The upstream status is kept only if it is
        // a boxed int, and any other value becomes null.
        var problem = ConductorExceptionHandler.ToProblem(ex);
        return new(
            problem.Title ?? "upstream.request.failed",
            SecretRedaction.Apply(problem.Detail ?? string.Empty),
            problem.Extensions.TryGetValue("upstreamStatus", out var status) && status is int value ? value : null,
            problem.Extensions.TryGetValue("upstreamCode", out var code) ? code as string : null,
            CodedError.From(ex).Redacted().Params);
    }

    /// <summary>Builds the failure like <see cref="From"/>, but reports the
    /// missing-endpoint code when the upstream endpoint itself answered 404.</summary>
    public static PendingSourceFailure FromEndpoint(Exception ex)
    {
        var failure = From(ex);
        // The with-expression copies the record and replaces only Code, so the message, upstream
        // fields and params stay as From built them.
        return IsEndpointMissing(ex) ? failure with { Code = EndpointMissingCode } : failure;
    }

    public static bool IsEndpointMissing(Exception ex)
    {
        // An upstream error with status 404 returns true. A 404 carried by any other error kind
        // returns false, and so does an upstream 500.
        return ex is ConductorException { Kind: ConductorErrorKind.Upstream, UpstreamStatus: 404 };
    }

    public static PendingSourceFailure FromServer(PendingQueueSourceFailure failure)
    {
        // Server-reported failures carry no upstream status, code or params; only the message is
        // redacted.
        return new(failure.Code, SecretRedaction.Apply(failure.Message), null, null);
    }
}

public sealed record PendingSourceState(
    string Kind,
    bool Read,
    int Count,
    int? Total,
    DateTimeOffset? LastReadAt,
    PendingSourceFailure? Failure);

public sealed record PendingView(
    string Project,
    IReadOnlyList<PendingItem> Items,
    IReadOnlyList<PendingSourceState> Sources,
    string Coverage,
    DateTimeOffset ReadAt,
    PendingKbCandidateSummary? KbCandidates = null)
{
    public const string Complete = "complete";
    public const string Partial = "partial";
    public const string Unmeasured = "unmeasured";
}

public static class PendingProjection
{
    /// <summary>
    /// Formatting with the invariant culture keeps the declared-at text independent of the server
    /// locale. The value is converted to UTC first, so the text holds no offset.
    /// </summary>
    public const string DeclaredAtFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Group and Key are set through initializers after construction. KbCandidate is built only
    /// when the row has one; its declared-at text is null when WaitingSince is missing.
    /// </summary>
    public static PendingItem From(PendingQueueSourceItem row, DateTimeOffset readAt)
    {
        var address = row.Address;
        return new(
            row.Kind,
            new PendingAddress(address.TaskRef, address.PhaseNumber, address.QuestionOrdinal, address.CandidateId, address.IssueSource, address.IssueNumber, address.IssueRef) { Group = row.Group },
            row.Title,
            row.Context,
            row.AnswerOwner,
            row.Blocking,
            AgeHoursSince(row.WaitingSince, readAt),
            row.UnapprovedCriteria,
            KbCandidate: row.KbCandidate is { } candidate
                ? new(candidate.TargetKind, candidate.Scope, candidate.TargetSlug,
                    candidate.SameTargetCount,
                    row.WaitingSince?.UtcDateTime.ToString(DeclaredAtFormat, System.Globalization.CultureInfo.InvariantCulture))
                : null,
            WaitingSince: row.WaitingSince,
            Owner: row.Owner)
        { Key = row.Key };
    }

    public static PendingKbCandidateSummary KbCandidateSummary(PendingQueueSourceKbSummary summary, DateTimeOffset readAt)
    {
        return new(summary.Total, summary.Read, AgeHoursSince(summary.OldestWaitingSince, readAt), summary.LegacyGapPhaseCount);
    }

    private static int? AgeHoursSince(DateTimeOffset? since, DateTimeOffset now)
    {
        // Truncates to whole hours and clamps at zero. A wait of 2h59m gives 2, a WaitingSince
        // later than now gives 0, and null stays null.
        return since is null ? null : Math.Max(0, (int)(now - since.Value).TotalHours);
    }
}

/// <summary>A key plus its queue-reported origin wait. The origin — when the
/// escalation itself was asked — is the freshness baseline, not when the item
/// reached the source's first reading (which predates this conductor's
/// history for anything already waiting).</summary>
public sealed record PendingReadObservation(string Key, DateTimeOffset? WaitingSince);

public sealed record PendingReadMarkResult(string Project, int Marked, IReadOnlyList<string> Unknown);
