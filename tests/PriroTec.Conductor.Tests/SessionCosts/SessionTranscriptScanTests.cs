/*
 * Writes a transcript into a temp projects root and scans it three times with a SQLite cost store:
 * a first scan, an unchanged rescan, and a scan after an append. Line builds one assistant JSON
 * line with a given message id and input token count. Every line shares session s1, cwd /w and
 * model opus.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PriroTec.Conductor.Dispatch.SessionCosts;
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Tests.SessionCosts;

// oturum maliyeti taramasi: transcript okunur, kullanim kaydedilir, degismeyen atlanir, eklenen kaldigi yerden okunur
public sealed class SessionTranscriptScanTests : TempDirTest
{
    static string Line(string id, int input) =>
        "{\"type\":\"assistant\",\"sessionId\":\"s1\",\"cwd\":\"/w\",\"timestamp\":\"2026-03-01T10:00:00Z\","
        + "\"message\":{\"id\":\"" + id + "\",\"model\":\"opus\",\"usage\":{\"input_tokens\":" + input + ",\"output_tokens\":1}}}\n";

    [Fact]
    public async Task ScanReadsUsageAndResumesAfterAppend()
    {
        var db = Database(dir);
        var root = Path.Combine(dir, "projects");
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "p")).FullName, "s1.jsonl");
        // The two lines share message id m1, so they yield one usage entry. The first scan reports
        // Parsed 1, Enqueued 1 and one file for the single source.
        File.WriteAllText(file, Line("m1", 10) + Line("m1", 10));
        var store = new SqliteSessionCostStore(db);
        var scanner = new SessionTranscriptScanner([new LocalSessionTranscriptSource(() => root)], store,
            new ClaudeTurnSessionDriver(), NullLogger<SessionTranscriptScanner>.Instance);

        var first = await scanner.ScanAsync();
        Assert.Equal((1, 1, 1), (first.Parsed, first.Enqueued, Assert.Single(first.Sources).Files));
        // Nothing changed since the first scan, so the rescan parses nothing.
        Assert.Equal(0, (await scanner.ScanAsync()).Parsed);

        File.AppendAllText(file, Line("m2", 5));
        // The write time is moved a minute ahead so the scanner sees the file as changed even if
        // the append kept the same timestamp.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        var third = await scanner.ScanAsync();
        // The single opus entry has 15 input tokens: 10 from the deduplicated m1 plus 5 from m2.
        // ParsedLines 1 shows that only the appended line was read.
        var usage = Assert.Single(store.ListTranscripts()[file].Usage);
        Assert.Equal((1, 1, "opus", 15L), (third.Parsed, third.ParsedLines, usage.Model, usage.InputTokens));
        Assert.Equal("/w", store.ListTranscripts()[file].Cwd);
    }
}
