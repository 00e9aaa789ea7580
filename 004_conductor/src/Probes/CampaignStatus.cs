/*
 * Campaign phases and step roles; CampaignStatusSlugs and CampaignStepAxes map each member to its
 * slug or its axis.
 */
using System.Text.Json;

namespace PriroTec.Conductor.Probes;

public enum CampaignStatus
{
    Running,
    AwaitingOperator,
    AwaitingPublish,
    Published,
    Stopped,
    Interrupted,
    Failed,
    Completed,
    Held,
    CanaryOnlyCompleted
}

public enum CampaignStepRole
{
    Canary,
    ReviewSet1,
    ReviewSet2,
    PathSet1,
    PathSet2,
    CodeCanary,
    CodeSet1,
    CodeSet2
}
