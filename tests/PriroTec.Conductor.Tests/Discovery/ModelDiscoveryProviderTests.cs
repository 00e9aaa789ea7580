using PriroTec.Conductor.Dispatch.Discovery;

namespace PriroTec.Conductor.Tests.Discovery;

// runner model kaynaklari: cursor agent models ciktisi
public class ModelDiscoveryProviderTests
{
    [Fact]
    public void Cursor_ParsesIdLabelLines()
    {
        var models = CursorModelDiscoveryProvider.Parse("Available models\n\nauto - Auto\ngpt-5 - GPT-5 (current)\r\n\nTip: use --model <id> to switch\n");
        Assert.Equal(["auto:Auto", "gpt-5:GPT-5 (current)"], models.Select(m => $"{m.Id}:{m.Label}"));
    }
}
