using System.Linq;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The row-to-payload mapping, in one place. Timestamps are sent as UTC;
/// "model" is the ledger row's model, unchanged.
/// </summary>
public static class TurnSummaryComposer
{
    public static TurnSummaryPayload Compose(
        TurnLedgerEntry entry,
        IReadOnlyList<TurnUsageRow> usage,
        BuildJobRecord? build,
        IReadOnlyList<TurnCloseRow>? closes = null,
        IReadOnlyList<TurnKeyBinding>? keys = null)
    {
        var totals = TurnUsageTotals.Sum(usage);
        var buildPass = build is { Status: BuildJobStatus.Done };
        var issueWork = entry.Bound() as TurnRecordBinding.IssueWork;

        return new TurnSummaryPayload(
            DispatchId: entry.DispatchId,
            // An issue-aware row carries its issue ref in Issue, not in the free-text taskRef;
            // plan turns keep the original value untouched.
            TaskRef: issueWork is not null ? null : entry.TaskRef,
            // An issue-aware row leaves the phase fields null and sends issue & issueOrdinal.
            PhaseNumber: issueWork is not null ? null : entry.PhaseNumber,
            Lane: entry.Lane,
            Intent: entry.Intent,
            Model: entry.Model,
            ExecutionProfile: entry.ExecutionProfile,
            BirthOutcome: entry.BirthOutcome,
            InputTokens: totals.InputTokens,
            OutputTokens: totals.OutputTokens,
            CacheWrite5mTokens: totals.CacheWrite5m,
            CacheWrite1hTokens: totals.CacheWrite1h,
            CacheReadTokens: totals.CacheRead,
            BuildResult: buildPass ? WireName(build!.Outcome) : null,
            BuildClass: buildPass ? WireName(build!.Class) : null,
            KeyId: entry.KeyId,
            CreatedAt: entry.CreatedAt.UtcDateTime,
            ClosedAt: entry.ClosedAt?.UtcDateTime,
            Closes: closes is { Count: > 0 }
                ? closes.Select(c => new TurnSummaryClose(
                    c.ClosedAt.UtcDateTime, c.CloseReason, c.ClosedBy, c.CloseArm,
                    c.ReopenedAt?.UtcDateTime)).ToList()
                : null,
            KeyIds: keys is { Count: > 0 }
                ? keys.Select(k => new TurnSummaryKey(k.KeyId, k.BoundAt.UtcDateTime)).ToList()
                : null,
            DispatchReviewId: entry.DispatchReviewId,
            DispatchReviewResult: entry.DispatchReviewResult,
            DispatchPhaseStatus: entry.DispatchPhaseStatus,
            IssueRef: issueWork?.IssueRef,
            IssueWorkOrdinal: issueWork?.Ordinal);
    }

    /// <summary>
    /// The build job a turn's summary should carry. A live turn bound to a job says so
    /// (arbitrary kinds included); with no binding, the pre-linkage fallback — the newest
    /// Done Task pass covering the turn by its request dispatchId.
    /// </summary>
    public static BuildJobRecord? ResolveBuild(TurnLedgerEntry entry, IBuildJobStore? builds)
    {
        if (builds is null) return null;
        if (!string.IsNullOrWhiteSpace(entry.BuildJobId))
            return builds.Get(entry.BuildJobId!);
        return builds.FindByDispatch(entry.DispatchId)
            .FirstOrDefault(j => j.Status == BuildJobStatus.Done
                                 && j.Kind == BuildMeasurementKind.Normal
                                 && Covers(entry.DispatchId, entry.BuildJobId, j, requestedByTurn: true));
    }

    /// <summary>
    /// True when the job covers the turn. Direct-launch rows link the concrete gate by
    /// <paramref name="turnBuildJobId"/>; a request dispatchId match means nothing on such
    /// a row — the launch carried no dispatchId, so that job is dispatchId-less — and an
    /// unbounded match would let inspection evidence shadow the turn's own build. Plan
    /// passes keep the match: their findings anchor on the dispatchId, and a job already
    /// carrying the turn's id IS the turn's own gate, not a competitor.
    /// </summary>
    public static bool Covers(string? turnDispatchId, string? turnBuildJobId, BuildJobRecord job,
        bool requestedByTurn = false)
    {
        if (!string.IsNullOrWhiteSpace(turnBuildJobId))
            return string.Equals(job.Id, turnBuildJobId, StringComparison.Ordinal);
        return !string.IsNullOrWhiteSpace(turnDispatchId)
               && (requestedByTurn || string.Equals(job.Request.DispatchId, turnDispatchId, StringComparison.Ordinal));
    }

    private static string? WireName<T>(T? value) where T : struct, System.Enum
        => value is { } v
            ? System.Text.Json.JsonSerializer.Serialize(v).Trim('"')
            : null;
}
