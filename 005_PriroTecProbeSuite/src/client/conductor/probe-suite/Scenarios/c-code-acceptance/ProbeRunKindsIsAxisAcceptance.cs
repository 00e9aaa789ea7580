/*
 * Checks which run-kind strings count as the axis kind: null, empty and "axis" do, while
 * "ceiling", "effort" and an unlisted word do not.
 */
using PriroTec.Conductor.Probes;
using Xunit;

public sealed class ProbeRunKindsIsAxisAcceptance
{
    [Fact]
    public void EmptyAndAxisAreAxis()
    {
        Assert.True(ProbeRunKinds.IsAxis(null));
        Assert.True(ProbeRunKinds.IsAxis(""));
        Assert.True(ProbeRunKinds.IsAxis("axis"));
    }

    [Fact]
    public void ScreenKindsAreNotAxis()
    {
        Assert.False(ProbeRunKinds.IsAxis("ceiling"));
        Assert.False(ProbeRunKinds.IsAxis("effort"));
        Assert.False(ProbeRunKinds.IsAxis("bilinmeyen"));
    }
}
