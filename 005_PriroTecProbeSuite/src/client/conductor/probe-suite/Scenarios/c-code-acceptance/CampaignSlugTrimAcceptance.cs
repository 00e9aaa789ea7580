/*
 * Checks that campaign status slug parsing ignores surrounding spaces, and that an unrecognised
 * slug still parses to the failed status.
 */
using PriroTec.Conductor.Probes;
using Xunit;

public sealed class CampaignSlugTrimAcceptance
{
    [Fact]
    public void PaddedSlugParses() => Assert.Equal(CampaignStatus.Running, CampaignStatusSlugs.Parse(" running "));

    [Fact]
    public void UnknownSlugStaysFailed() => Assert.Equal(CampaignStatus.Failed, CampaignStatusSlugs.Parse(" zzz "));
}
