/*
 * Builds a project folder with a main transcript, a subagent transcript under s1/subagents and a
 * .txt file, then lists it through LocalSessionTranscriptSource. The root comes from a delegate,
 * and pointing it at a missing folder gives status no-root instead of an exception. Only the two
 * .jsonl files are listed. The subagent file's session id comes from the folder above subagents,
 * not from its own name.
 */
using PriroTec.Conductor.Dispatch.SessionCosts;

namespace PriroTec.Conductor.Tests.SessionCosts;

// transcript kaynagi: ana oturum ve alt ajan dosyalari guzergahtan siniflanir
public class SessionTranscriptListingTests : TempDirTest
{
    [Fact]
    public async Task LocalSource_ClassifiesMainAndSubagentTranscripts()
    {
        var project = Directory.CreateDirectory(Path.Combine(dir, "proj")).FullName;
        File.WriteAllText(Path.Combine(project, "s1.jsonl"), "{}\n");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(project, "s1", "subagents")).FullName, "agent-a.jsonl"), "{}\n");
        File.WriteAllText(Path.Combine(project, "notes.txt"), "x");

        var listing = await new LocalSessionTranscriptSource(() => dir).ListAsync(default);

        Assert.Equal("scanned", listing.Status);
        Assert.Equal(["s1/main", "s1/subagent"], listing.Files.Select(f => $"{f.SessionId}/{f.Kind}").Order());
        Assert.Equal("no-root", (await new LocalSessionTranscriptSource(() => Path.Combine(dir, "none")).ListAsync(default)).Status);
    }
}
