/*
 * Feeds hand-built transcript lines into the record readers of ClaudeTurnSessionDriver and checks
 * the usage they add up. Assistant builds one assistant line with fixed output 5, cache read 7 and
 * cache creation 11, and Feed parses each line and passes it to Read with a one-based line number.
 * The cases cover the main transcript, subagent files, and per-day session records restored from
 * an earlier reader's state.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Tests.Turns;

// transcript kullanimi: ayni mesaj bir kez sayilir, cache yazimi dokumuyle, sahip disi oturum sayilmaz
public class TurnTranscriptUsageTests
{
    /// <summary>
    /// creation is spliced in after cache_creation_input_tokens inside usage, so a caller can add a
    /// breakdown object; a null at leaves the timestamp out.
    /// </summary>
    static string Assistant(string session, string id, string model, int input, string creation = "", string? at = "2026-03-01T10:00:00Z") =>
        "{\"type\":\"assistant\",\"sessionId\":\"" + session + "\"," + (at is null ? "" : "\"timestamp\":\"" + at + "\",")
        + "\"message\":{\"id\":\"" + id + "\",\"model\":\"" + model + "\",\"usage\":{\"input_tokens\":" + input
        + ",\"output_tokens\":5,\"cache_read_input_tokens\":7,\"cache_creation_input_tokens\":11" + creation + "}}}";

    static void Feed(ITurnTranscriptRecords records, params string[] lines)
    {
        for (var i = 0; i < lines.Length; i++)
        {
            using var doc = JsonDocument.Parse(lines[i]);
            // The third argument is always 0 in these tests.
            records.Read(doc.RootElement, i + 1, 0);
        }
    }

    [Fact]
    public void MainTranscript_CountsEachMessageOnce_AndOnlyTheOwnersLines()
    {
        var records = new ClaudeTurnSessionDriver().TranscriptRecords("s1");
        Feed(records,
            Assistant("s1", "m1", "opus", 100),
            Assistant("s1", "m1", "opus", 100),
            Assistant("s1", "m2", "opus", 20, ""","cache_creation":{"ephemeral_1h_input_tokens":3,"ephemeral_5m_input_tokens":8}"""),
            Assistant("other", "m3", "opus", 999),
            """{"type":"user","sessionId":"s1","message":{"content":"hi"}}""");

        var usage = Assert.Single(records.Snapshot(0).Usage);
        // m1 appears twice but counts once, so input is 100 + 20 = 120, output 10 and cache read
        // 14 over two messages. With no breakdown, m1's 11 creation tokens go to the 5m bucket,
        // and m2's breakdown adds 8 there (19) and 3 to 1h; the other session's line and the user
        // line add nothing.
        Assert.Equal(("opus", 120L, 10L, 3L, 19L, 14L, 2),
            (usage.Model, usage.InputTokens, usage.OutputTokens, usage.CacheWrite1h, usage.CacheWrite5m, usage.CacheRead, usage.MessageCount));
    }

    [Fact]
    public void SubagentFiles_AreSeparateSeries_AndModelsStayApart()
    {
        var usage = new ClaudeTurnSessionDriver().SubagentUsage(
        [
            Assistant("s1", "a", "haiku", 1) + "\n" + Assistant("s1", "a", "haiku", 1) + "\nnot json\n",
            Assistant("s1", "a", "haiku", 2) + "\n" + Assistant("s1", "b", "sonnet", 4),
        ], "s1");

        // Each file is its own series, so message a counts once per file: haiku input 1 + 2 = 3
        // over two messages. The non-JSON line is skipped, and sonnet keeps its own entry.
        Assert.Equal(["haiku:3:2", "sonnet:4:1"], usage.Select(u => $"{u.Model}:{u.InputTokens}:{u.MessageCount}"));
    }

    [Fact]
    public void SessionRecords_BucketByDay_CountUndated_AndRestoreSkipsSeenIds()
    {
        var driver = new ClaudeTurnSessionDriver();
        var first = driver.SessionUsageRecords("s1");
        Feed(first,
            Assistant("s1", "m1", "opus", 10, at: "2026-03-01T23:59:00Z"),
            Assistant("s1", "m2", "opus", 10, at: "2026-03-02T00:01:00Z"),
            Assistant("s1", "m3", "opus", 10, at: null));

        // Timestamps one minute either side of midnight UTC land in two day buckets, and the line
        // without a timestamp is counted per model in Undated.
        Assert.Equal(["2026-03-01", "2026-03-02"], first.Usage.Select(d => d.Day));
        Assert.Equal(1, first.Undated["opus"]);
        // The latest timestamp seen is kept; the undated line does not move it.
        Assert.Equal(DateTimeOffset.Parse("2026-03-02T00:01:00Z"), first.LastActivityAt);

        var next = driver.SessionUsageRecords("s1");
        // Restore seeds a fresh reader with the first reader's state, including RecentIds, which
        // lets it skip messages already counted.
        next.Restore(first.Usage, first.Undated, first.RecentIds, first.Cwd, first.FirstActivityAt, first.LastActivityAt);
        Feed(next, Assistant("s1", "m2", "opus", 10, at: "2026-03-02T00:01:00Z"), Assistant("s1", "m4", "opus", 10, at: "2026-03-02T08:00:00Z"));

        // m2 is among the restored ids, so only m4 is added: the first day stays at 1, and the
        // second goes from 1 to 2.
        Assert.Equal([1, 2], next.Usage.Select(d => d.MessageCount));
    }
}
