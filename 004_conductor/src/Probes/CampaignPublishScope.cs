using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The publish boundary's admitted family: the ONE place that decides which run groups one
/// publish may carry. A derived group is a run family of its own, derived within itself.
/// </summary>
public static class CampaignPublishScope
{
    /// <summary>The derived arms.</summary>
    public static readonly IReadOnlyList<CampaignStepRole> Derived =
    [
        CampaignStepRole.ReviewSet1, CampaignStepRole.ReviewSet2,
        CampaignStepRole.PathSet1, CampaignStepRole.PathSet2,
    ];

    /// <summary>True for a derived arm (the publish boundary's scorecard scope).</summary>
    public static bool IsDerived(CampaignStepRole role) =>
        !CampaignArms.IsCanary(role) && Derived.Contains(role);

    /// <summary>
    /// The completed derived arms' run groups: one group per axis, carrying only the run ids
    /// of that axis's completed derived arms, in campaign order.
    /// </summary>
    public static IReadOnlyList<AxisRunGroup> DerivableGroups(ProbeCampaignRecord campaign)
    {
        var groups = new List<AxisRunGroup>();
        foreach (var role in ProbeCampaignPlanner.Order(campaign))
        {
            if (!IsDerived(role) || !ProbeCampaignPlanner.Completed(campaign, role))
            {
                continue;
            }

            var runId = campaign.Steps.FirstOrDefault(s => s.Role == role)?.RunId;
            if (string.IsNullOrWhiteSpace(runId))
            {
                continue;
            }

            var axis = CampaignStepAxes.Of(role);
            var index = groups.FindIndex(g => MeasurementAxisIds.SameAxis(g.Axis, axis));
            if (index < 0)
            {
                groups.Add(new AxisRunGroup(axis, new[] { runId }));
            }
            else
            {
                groups[index] = groups[index] with { RunIds = [.. groups[index].RunIds, runId] };
            }
        }

        return groups;
    }

    /// <summary>
    /// How many measurement sets the campaign completed: each completed non-canary,
    /// non-derived step counts once, and derived arms are excluded.
    /// </summary>
    public static int UnpublishedSetCount(ProbeCampaignRecord campaign) =>
        ProbeCampaignPlanner.Order(campaign).Count(role =>
            !CampaignArms.IsCanary(role) && !IsDerived(role) && ProbeCampaignPlanner.Completed(campaign, role));

    /// <summary>
    /// The operator notice text for <see cref="UnpublishedSetCount"/> (the text of
    /// <see cref="UnpublishedNote"/>). Null when there is nothing unpublished to name.
    /// </summary>
    public static string? UnpublishedNotice(ProbeCampaignRecord campaign) =>
        UnpublishedNote(campaign)?.Text;

    /// <summary>The coded half of <see cref="UnpublishedNotice"/>: the one place
    /// its code, text and count payload are written.</summary>
    public static CodedText? UnpublishedNote(ProbeCampaignRecord campaign)
    {
        var count = UnpublishedSetCount(campaign);
        if (count == 0)
        {
            return null;
        }

        const string code = CampaignReasonCodes.Notes.PublishUnpublished;
        return CodedText.Of(
            code,
            ConductorMessages.Text($"{code}.notice", ("sets", count)),
            ("sets", count));
    }
}
