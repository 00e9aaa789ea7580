// Yapimcinin servis test takiminin yerine gecer (stand-in, stubs/probe-corpus): taban kosusunun gecen testleri.
using PriroTec.Conductor.Probes;
using Xunit;

public sealed class ProbeKindsTests
{
    [Fact]
    public void Empty_row_reads_as_axis() => Assert.Equal(ProbeRunKinds.Axis, ProbeRunKinds.FromRow(" "));

    [Fact]
    public void Known_slug_parses_and_unknown_fails()
    {
        Assert.Equal(CampaignStatus.Held, CampaignStatusSlugs.Parse("held"));
        Assert.Equal(CampaignStatus.Failed, CampaignStatusSlugs.Parse("zzz"));
    }
}
