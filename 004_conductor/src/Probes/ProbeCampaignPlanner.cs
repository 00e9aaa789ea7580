/*
 * Works out the next action for a probe campaign from its recorded steps and its setup JSON, which
 * is re-read on every use. Order and ArmsOf build the expected list of step roles from the
 * configured arms. Next runs a fixed sequence of checks: statuses that stay as they are, broken
 * steps, an empty plan, canary gating, a trace mismatch, completion, and finally the first role
 * still pending. It returns a Decision holding the new status, the next step and the reason.
 * GatingCanary and Completed are also public, so callers can use the same rules Next applies.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Probes;

public static class ProbeCampaignPlanner
{
    /// <summary>
    /// In canary-only mode each arm contributes only its canary role, and OfType drops arms whose
    /// CanaryOf is null. Otherwise every role of every arm is concatenated. In both cases the arm
    /// order decides the step order.
    /// </summary>
    public static IReadOnlyList<CampaignStepRole> Order(ProbeCampaignRecord campaign)
        => CampaignSetup.Read(campaign.SetupJson).CanaryOnly
            ? [.. ArmsOf(campaign).Select(CampaignArms.CanaryOf).OfType<CampaignStepRole>()]
            : [.. ArmsOf(campaign).SelectMany(CampaignArms.RolesOf)];

    public static IReadOnlyList<string> ArmsOf(ProbeCampaignRecord campaign)
    {
        var arms = CampaignSetup.Read(campaign.SetupJson).Arms;
        // A missing or empty arm list falls back to CampaignArms.Default, so an unconfigured setup
        // still has arms.
        return arms is { Count: > 0 } ? arms : CampaignArms.Default;
    }

    /// <summary>
    /// Returns no notes when the canary maps to no arm. Otherwise it reads that arm's budgeted
    /// context length and passes it with the ceiling and config hash to CeilingAdvice.
    /// </summary>
    private static IReadOnlyList<CodedText> CeilingNote(ProbeCampaignRecord campaign, CampaignStepRole canary,
        MeasuredCeiling? ceiling, string? currentConfigHash)
    {
        var arm = CampaignArms.ArmOf(canary);
        if (arm is null)
            return Array.Empty<CodedText>();
        var contextLength = CampaignSetup.Read(campaign.SetupJson).BudgetOf(arm).ContextLength;
        return CeilingAdvice.Notes(ceiling, contextLength, currentConfigHash);
    }

    public static Decision Next(ProbeCampaignRecord campaign, int canaryBlocked,
        MeasuredCeiling? ceiling = null, string? currentConfigHash = null)
    {
        // These statuses are returned as they are with no reason and KeepsReason set, so no later
        // check can move them.
        if (campaign.Status is CampaignStatus.AwaitingOperator or CampaignStatus.AwaitingPublish
            or CampaignStatus.Completed or CampaignStatus.Held or CampaignStatus.Failed)
            return new Decision(campaign.Status, null, null, KeepsReason: true);

        // Steps with any other status are still in flight and are ignored here. The first failed,
        // abandoned or cancelled step, in Steps order, holds the campaign, even if its role is not
        // in the current order.
        var terminal = campaign.Steps.Where(IsTerminal).ToList();
        var broken = terminal.FirstOrDefault(s => !IsSuccessful(s));
        if (broken is not null)
        {
            return new Decision(CampaignStatus.Held, null, CampaignReason.Of(CodedText.Of(
                "probe.campaign.step.broken",
                ConductorMessages.Text("probe.campaign.plan.step.broken",
                    ("role", broken.Role),
                    ("status", broken.RunStatus
                        ?? ConductorMessages.Text("probe.campaign.plan.step.broken#part.status.unknown"))),
                ("role", broken.Role.ToString()), ("status", broken.RunStatus)), null));
        }

        var order = Order(campaign);
        // An empty order can happen, for example, in canary-only mode when no arm has a canary.
        if (order.Count == 0)
        {
            return new Decision(CampaignStatus.Failed, null, CampaignReason.Of(CodedText.Of(
                "probe.campaign.plan.empty",
                ConductorMessages.Text("probe.campaign.plan.empty")), null));
        }

        // The cast to a nullable role makes FirstOrDefault return null once every role is
        // complete, instead of the enum's default value.
        var pending = order.Cast<CampaignStepRole?>().FirstOrDefault(r => !Completed(campaign, r!.Value));

        // Gating applies only while the pending role belongs to an arm whose canary has completed.
        // A blocked count of 2 or more holds the campaign. A count of exactly 1 waits for the
        // operator until a decision exists. A count of 0 passes through.
        if (GatingCanary(campaign, pending) is { } canary)
        {
            var arm = CampaignArms.ArmOf(canary);
            if (canaryBlocked >= 2)
            {
                return new Decision(CampaignStatus.Held, null, CampaignReason.Of(CodedText.Of(
                        "probe.campaign.canary.stopped",
                        ConductorMessages.Text("probe.campaign.plan.canary#stopped",
                            ("arm", arm), ("blocked", canaryBlocked)),
                        ("arm", arm), ("blocked", canaryBlocked)), null)
                    .With(CeilingNote(campaign, canary, ceiling, currentConfigHash)));
            }

            // With canaryBlocked 1, a recorded operator decision or an already started non-canary
            // step of the arm lets planning continue.
            if (canaryBlocked == 1 && !Decided(campaign, canary))
            {
                return new Decision(CampaignStatus.AwaitingOperator, null, CampaignReason.Of(CodedText.Of(
                        "probe.campaign.canary.borderline",
                        ConductorMessages.Text("probe.campaign.plan.canary#borderline", ("arm", arm)),
                        ("arm", arm)), null)
                    .With(CeilingNote(campaign, canary, ceiling, currentConfigHash)));
            }
        }

        // This check runs after canary gating and before any completion decision, so a mismatch
        // blocks publishing too.
        var mismatch = TraceMismatch(campaign);
        if (mismatch is not null)
            return new Decision(CampaignStatus.Held, null, CampaignReason.Of(mismatch, null));

        // Canary-only campaigns end here and never reach the publish branch.
        if (pending is null && CampaignSetup.Read(campaign.SetupJson).CanaryOnly)
        {
            return new Decision(CampaignStatus.CanaryOnlyCompleted, null, CampaignReason.Of(CodedText.Of(
                "probe.campaign.canary.only.completed",
                ConductorMessages.Text("probe.campaign.plan.canary.only.completed")), null));
        }

        if (pending is null)
        {
            // Each derivable group becomes one reason part. Their texts are joined with ", " into
            // the scope, and the code ends in ".none" when there are no groups. The unpublished
            // note is attached only when one exists.
            var groups = CampaignPublishScope.DerivableGroups(campaign);
            var unpublished = CampaignPublishScope.UnpublishedNote(campaign);
            var parts = groups.Select(g => CampaignReasonCodes.Group("groups", g.Axis, g.RunIds.Count,
                ConductorMessages.Text("probe.campaign.plan.awaiting.publish#part.group",
                    ("axis", g.Axis), ("count", g.RunIds.Count)))).ToList();
            var scope = groups.Count != 0
                ? ConductorMessages.Text("probe.campaign.plan.awaiting.publish#part.scope.groups",
                    ("groups", string.Join(", ", parts.Select(p => p.Text))))
                : ConductorMessages.Text("probe.campaign.plan.awaiting.publish#part.scope.none");
            var text = ConductorMessages.Text("probe.campaign.plan.awaiting.publish", ("scope", scope));
            var code = groups.Count == 0
                ? CodedText.Of("probe.campaign.awaiting.publish.none", text)
                : CodedText.Of("probe.campaign.awaiting.publish", text);
            IEnumerable<CodedText> notes = unpublished is null ? [] : [unpublished];
            return new Decision(CampaignStatus.AwaitingPublish, null, CampaignReason.Of(code, parts).With(notes));
        }

        // Only the Running decision carries a next step.
        return new Decision(CampaignStatus.Running, pending.Value, null);
    }

    /// <summary>
    /// Finds the pending role the same way Next does and applies the same gating rule.
    /// </summary>
    public static CampaignStepRole? GatingCanary(ProbeCampaignRecord campaign)
        => GatingCanary(campaign,
            Order(campaign).Cast<CampaignStepRole?>().FirstOrDefault(r => !Completed(campaign, r!.Value)));

    private static CampaignStepRole? GatingCanary(ProbeCampaignRecord campaign, CampaignStepRole? pending)
    {
        // Null covers five cases: no pending role, a pending role that is itself a canary, a role
        // with no arm, an arm without a canary, and a canary that has not completed successfully.
        if (pending is not { } role || CampaignArms.IsCanary(role))
            return null;
        var arm = CampaignArms.ArmOf(role);
        if (arm is null)
            return null;
        if (CampaignArms.CanaryOf(arm) is not { } canary)
            return null;
        if (!Completed(campaign, canary))
            return null;
        return canary;
    }

    /// <summary>
    /// The canary's first matching step is checked for a non-empty operator decision. Failing that,
    /// any recorded step for a non-canary role of the same arm, whatever its status, also counts as
    /// decided.
    /// </summary>
    private static bool Decided(ProbeCampaignRecord campaign, CampaignStepRole canary)
    {
        var decision = campaign.Steps.FirstOrDefault(s => s.Role == canary)?.OperatorDecision;
        if (!string.IsNullOrEmpty(decision))
            return true;
        var arm = CampaignArms.ArmOf(canary);
        return arm is not null && CampaignArms.RolesOf(arm).Any(r =>
            !CampaignArms.IsCanary(r) && campaign.Steps.Any(s => s.Role == r));
    }

    private static CodedText? TraceMismatch(ProbeCampaignRecord campaign)
    {
        foreach (var arm in ArmsOf(campaign))
        {
            // Only the first step recorded for each non-canary role is taken, in role order.
            var runs = CampaignArms.RolesOf(arm)
                .Where(r => !CampaignArms.IsCanary(r))
                .Select(r => campaign.Steps.FirstOrDefault(s => s.Role == r))
                .Where(s => s is not null)
                .ToList();
            if (runs.Count < 2)
                continue;

            // Only the first two runs are compared, so a third run is never checked.
            var first = runs[0]!;
            var second = runs[1]!;
            var firstHash = first.DiskConfigHash;
            var secondHash = second.DiskConfigHash;
            // Hashes are compared only when both are present, and the comparison is ordinal and
            // case-sensitive. The first arm that mismatches decides the result.
            if (!string.IsNullOrEmpty(firstHash) && !string.IsNullOrEmpty(secondHash)
                && !string.Equals(firstHash, secondHash, StringComparison.Ordinal))
            {
                // The shown hash is cut to 12 characters. A 40-character hash shows its first 12,
                // while an 8-character hash shows in full.
                var firstShort = firstHash.Substring(0, Math.Min(12, firstHash.Length));
                var secondShort = secondHash.Substring(0, Math.Min(12, secondHash.Length));
                return CodedText.Of("probe.campaign.trace.mismatch.hash",
                    ConductorMessages.Text("probe.campaign.plan.trace.mismatch#hash",
                        ("arm", arm), ("first", firstShort), ("second", secondShort)),
                    ("arm", arm), ("first", firstShort), ("second", secondShort));
            }

            // The window comparison is reached only when the hashes agree or one of them is
            // missing, and it needs both lengths to be set.
            if (first.ContextLength is { } firstWindow && second.ContextLength is { } secondWindow
                && firstWindow != secondWindow)
            {
                return CodedText.Of("probe.campaign.trace.mismatch.window",
                    ConductorMessages.Text("probe.campaign.plan.trace.mismatch#window",
                        ("arm", arm), ("first", firstWindow), ("second", secondWindow)),
                    ("arm", arm), ("first", firstWindow), ("second", secondWindow));
            }
        }

        return null;
    }

    /// <summary>
    /// In effect, this is true when some step for the role has the run status "completed".
    /// </summary>
    public static bool Completed(ProbeCampaignRecord campaign, CampaignStepRole role)
        => campaign.Steps.Any(s => s.Role == role && IsTerminal(s) && IsSuccessful(s));

    /// <summary>
    /// The match is exact and case-sensitive. A null or unknown status counts as still running.
    /// </summary>
    private static bool IsTerminal(CampaignStep step)
        => step.RunStatus is "completed" or "failed" or "abandoned" or "cancelled";

    private static bool IsSuccessful(CampaignStep step)
        => string.Equals(step.RunStatus, "completed", StringComparison.Ordinal);

    /// <summary>
    /// KeepsReason is set only for statuses that Next returns unchanged.
    /// </summary>
    public sealed record Decision(
        CampaignStatus Status,
        CampaignStepRole? NextStep,
        CampaignReason? Reason,
        bool KeepsReason = false);
}
