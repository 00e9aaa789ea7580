using System.Globalization;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Sessions.Ledger;
using PriroTec.Conductor.Dispatch.Turns.Trail;
using PriroTec.Conductor.Dispatch.Git;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Events;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Tasks.Context;
using PriroTec.Conductor.Tasks.TaskDocument.Chain;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Why a closed phase counts as accepted: a passing review, a checkpoint, or a human close.
/// </summary>
public sealed record TurnAcceptanceVerdict(string Via, string? AcceptedAt, string? ReviewResult, string Evidence);

public static class TurnAcceptance
{
    private static readonly HashSet<string> PassingReviewResults = new(StringComparer.OrdinalIgnoreCase)
    {
        "pass",
        "warning"
    };

    public static bool IsClosed(string? status)
        => string.Equals(status?.Trim(), "done", StringComparison.OrdinalIgnoreCase);

    public static TurnAcceptanceVerdict? Resolve(PhaseDetail phase, bool? hasCheckpoint)
    {
        if (!IsClosed(phase.Status))
        {
            return null;
        }

        var result = phase.LatestReview?.Result?.Trim();
        if (result is { Length: > 0 } && PassingReviewResults.Contains(result))
        {
            return new TurnAcceptanceVerdict(
                Via: "review-pass",
                AcceptedAt: NormalizeTimestamp(phase.LatestReview?.ReviewedAt),
                ReviewResult: result,
                Evidence: $"latest_review.result='{result}'");
        }

        if (hasCheckpoint == true)
        {
            return new TurnAcceptanceVerdict(
                Via: "checkpoint-approve",
                AcceptedAt: null,
                ReviewResult: result,
                Evidence: ConductorMessages.Text("turn.accept.verdict.basis#checkpoint"));
        }

        if (phase.HasUndeclaredClosureStamp)
        {
            return new TurnAcceptanceVerdict(
                Via: "human-close",
                AcceptedAt: null,
                ReviewResult: result,
                Evidence: ConductorMessages.Text("turn.accept.verdict.basis#human.close"));
        }

        return null;
    }

    /// <summary>
    /// The operator-facing reason a <c>done</c> phase is <i>not</i> accepted, naming the signal that
    /// was measured.
    /// </summary>
    public static string UnprovenReason(PhaseDetail phase, bool? hasCheckpoint)
    {
        if (!IsClosed(phase.Status))
        {
            return ConductorMessages.Text("turn.accept.phase.not.accepted#part.reason.open", ("status", phase.Status));
        }

        var checkpoint = hasCheckpoint is null
            ? ConductorMessages.Text("turn.accept.phase.not.accepted#part.checkpoint.unmeasured")
            : hasCheckpoint == true
                ? ConductorMessages.Text("turn.accept.phase.not.accepted#part.checkpoint.present")
                : ConductorMessages.Text("turn.accept.phase.not.accepted#part.checkpoint.absent");
        return ConductorMessages.Text(
            "turn.accept.phase.not.accepted#part.reason.done",
            ("review", phase.LatestReview?.Result ?? ConductorMessages.Text("turn.accept.phase.not.accepted#part.review.none")),
            ("passing", string.Join("/", PassingReviewResults.Order(StringComparer.Ordinal))),
            ("checkpoint", checkpoint));
    }

    public static string MergeTargetWarning(string? targetBranch, bool alreadyMerged)
        => alreadyMerged
            ? ConductorMessages.Text("turn.warning.accept.target.unverified#already.merged", ("branch", targetBranch))
            : ConductorMessages.Text("turn.warning.accept.target.unverified#merged", ("branch", targetBranch));

    /// <summary>
    /// The placeholder text that stands for a branch that could not be read.
    /// </summary>
    public static string UnreadableBranch => ConductorMessages.Text("turn.accept.target.branch#unreadable");

    public static string MergeMessage(
        string taskRef,
        int  phaseNumber,
        string summary,
        TurnAcceptanceVerdict verdict,
        string laneBranch,
        string laneCommit,
        string? laneMachine = null)
    {
        var lines = new List<string>
        {
            $"{taskRef} Faz {phaseNumber} kabul sonrasi merge: {summary}",
            "",
            $"Accepted-Phase: {taskRef} F{phaseNumber}",
            $"Accepted-Via: {verdict.Via}"
        };
        if (!string.IsNullOrWhiteSpace(verdict.AcceptedAt))
        {
            lines.Add($"Accepted-At: {verdict.AcceptedAt}");
        }

        lines.Add($"Lane-Branch: {laneBranch}");
        lines.Add($"Lane-Commit: {laneCommit}");
        if (!string.IsNullOrWhiteSpace(laneMachine))
        {
            lines.Add($"Lane-Machine: {laneMachine.Trim()}");
        }

        return string.Join('\n', lines);
    }

    public static string SummaryFrom(string? subject, string taskRef, int phaseNumber, string fallback)
    {
        var value = (subject ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return fallback.Trim();
        }

        var prefix = $"{taskRef} Faz {phaseNumber}:";
        if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = value[prefix.Length..].Trim();
        }

        return value.Length == 0
            ? fallback.Trim()
            : value;
    }

    public static string EvidenceBranch(string taskRef, int phaseNumber)
        => new PhaseCommitOwner(taskRef, phaseNumber).EvidenceBranch;

    /// <summary>
    /// The parent chain of a phase, nearest first, read from the phases the caller already holds.
    /// </summary>
    public static IReadOnlyList<PhaseSummary> DependencyChain(IReadOnlyList<PhaseSummary> phases, int phaseNumber)
    {
        var byNumber = new Dictionary<int, PhaseSummary>();
        foreach (var phase in phases)
        {
            byNumber.TryAdd(phase.Number, phase);
        }

        var chain = new List<PhaseSummary>();
        var visited = new HashSet<int> { phaseNumber };
        int? cursor = byNumber.TryGetValue(phaseNumber, out var start) ? start.DependsOn : null;
        while (cursor is { } number && visited.Add(number) && byNumber.TryGetValue(number, out var parent))
        {
            chain.Add(parent);
            cursor = parent.DependsOn;
        }

        return chain;
    }

    public static string? NormalizeTimestamp(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return null;
        }

        return DateTime.TryParseExact(
            value,
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
                ? parsed.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                : value;
    }
}

/// <summary>
/// Accepting a lane lands on the project target, so this checks the branch it lands on against
/// the checkout's expected branch.
/// </summary>
internal sealed class TurnAcceptBranchGate
{
    public const string UnexpectedCode = "turn.accept.branch.unexpected";
    public const string UnreadableCode = "turn.accept.branch.unreadable";

    private readonly IProjectCheckoutStore checkouts;

    public TurnAcceptBranchGate(IProjectCheckoutStore checkouts) => this.checkouts = checkouts;

    /// <summary>
    /// Refuses when the target branch is unreadable or differs from the checkout's
    /// <c>expected_branch</c>. Returns whether the branch was actually checked, so the caller can warn
    /// about the right thing: "not verified" when the setting simply was not found, "not measured"
    /// when the lookup itself failed.
    /// </summary>
    public Passage Require(string project, string repoRoot, string targetBranch, string taskRef, int phaseNumber)
    {
        string? expected;
        try
        {
            expected = checkouts.Find(project, RepoRootNormalizer.Normalize(repoRoot))?.ExpectedBranch;
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Unreadable, not unset: the passage carries the failure so the warning can say
            // which of the two it is.
            return new(Verified: false, ReadFailure: ConductorException.Describe(ex));
        }

        if (expected == null)
        {
            return new(Verified: false);
        }

        if (targetBranch == TurnAcceptance.UnreadableBranch)
        {
            throw ConductorException.Instrument(
                UnreadableCode,
                ConductorMessages.Text(UnreadableCode, ("taskRef", taskRef), ("phaseNumber", phaseNumber), ("repoRoot", repoRoot), ("expected", expected)));
        }

        if (!string.Equals(expected, targetBranch, StringComparison.Ordinal))
        {
            throw ConductorException.Conflict(
                UnexpectedCode,
                ConductorMessages.Text(
                    UnexpectedCode,
                    ("taskRef", taskRef),
                    ("phaseNumber", phaseNumber),
                    ("repoRoot", repoRoot),
                    ("expected", expected),
                    ("branch", targetBranch),
                    ("setting", "PUT /project-checkouts/expected-branch {project, path, branch} (COORDINATOR-RUNBOOK H5)")));
        }

        return new(Verified: true);
    }

    /// <param name="ReadFailure">
    /// The reason the setting could not be read, or <c>null</c> for the ordinary "nothing
    /// recorded" / verified cases. A read failure is not "unset" and is not reported as if
    /// it were.
    /// </param>
    internal sealed record Passage(bool Verified, string? ReadFailure = null)
    {
        /// <summary>The operator-facing warning, or <c>null</c> when the branch was checked.</summary>
        public string? Warning(string? targetBranch, bool alreadyMerged)
        {
            if (Verified)
            {
                return null;
            }

            var target = TurnAcceptance.MergeTargetWarning(targetBranch, alreadyMerged);
            var action = ReadFailure is not null
                ? ConductorMessages.Text(
                    "turn.warning.accept.target.unverified#part.setting.unmeasured",
                    ("failure", ReadFailure))
                : ConductorMessages.Text(
                    "turn.warning.accept.target.unverified#part.setting.unset",
                    ("writeAt", "PUT /project-checkouts/expected-branch {project, path, branch} (COORDINATOR-RUNBOOK H5)"));
            return $"{target} {action}";
        }
    }
}
