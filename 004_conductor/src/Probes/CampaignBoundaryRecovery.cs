using System;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The one place the boundary's crash recovery is encoded: a campaign interrupted across a
/// boundary is moved back to awaiting-publish with the planner's reason.
/// </summary>
public static class CampaignBoundaryRecovery
{
    /// <summary>
    /// The reason recorded for a campaign interrupted at a boundary gate.
    /// </summary>
    public static CampaignReason Interrupted =>
        CampaignReason.Of(CodedText.Of(
            CampaignReasonCodes.BoundaryInterrupted,
            ConductorMessages.Text(CampaignReasonCodes.BoundaryInterrupted)));

    /// <summary>
    /// Startup reconciliation for a campaign whose process died across a boundary gate:
    /// when the planner's next decision is awaiting-publish, the campaign takes that status
    /// and reason. Null when there is nothing to recover.
    /// </summary>
    public static ProbeCampaignRecord? Recover(ProbeCampaignRecord campaign, DateTimeOffset now)
    {
        if (campaign.Status != CampaignStatus.Interrupted)
        {
            return null;
        }

        var decision = ProbeCampaignPlanner.Next(campaign, 0);
        if (decision.Status != CampaignStatus.AwaitingPublish)
        {
            return null;
        }

        return campaign.WithReason(decision.Reason) with { Status = CampaignStatus.AwaitingPublish, UpdatedAt = now };
    }
}
