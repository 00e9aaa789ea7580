/*
 * Builds a temp database and a Claude-style projects folder of JSONL transcripts, scans them into
 * the session cost store, then sweeps stored sessions to a fake gateway. The work folder store
 * ties a transcript's cwd to project p1, which picks the upload path. The second test makes every
 * request throw to check how far the sweep gets.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PriroTec.Conductor.Dispatch.SessionCosts;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Tests.Local;

// oturum maliyeti: taranan transcript, cwd'yi tasiyan calisma klasorunun projesine Gateway'e gonderilir
public sealed class SessionCostSweepTests : TempDirTest
{
    [Fact]
    public async Task SweepSendsScannedSessionToFolderProject()
    {
        var db = Database(dir);
        var work = Directory.CreateDirectory(Path.Combine(dir, "w")).FullName;
        var root = Directory.CreateDirectory(Path.Combine(dir, "projects", "p")).FullName;
        // The cwd is work/sub, a subfolder of the registered folder, and it still resolves to that
        // folder's project.
        File.WriteAllText(Path.Combine(root, "s1.jsonl"),
            "{\"type\":\"assistant\",\"sessionId\":\"s1\",\"cwd\":\"" + work + "/sub\",\"timestamp\":\"2026-03-01T10:00:00Z\","
            + "\"message\":{\"id\":\"m1\",\"model\":\"gpt-oss-20b\",\"usage\":{\"input_tokens\":40,\"output_tokens\":2}}}\n");
        var folders = new SqliteWorkFolderStore(db);
        // The folder is tied to project list ["p1"], which becomes the last segment of the upload
        // path.
        folders.Save(null, new WorkFolderInput(work, "claude-code", ["p1"], "developer", ["mcp"], false, 3600, []));
        var store = new SqliteSessionCostStore(db);
        // Scanning runs before the sender exists, so the sweep finds the session already in the
        // store.
        await new SessionTranscriptScanner([new LocalSessionTranscriptSource(() => Path.Combine(dir, "projects"))], store,
            new ClaudeTurnSessionDriver(), NullLogger<SessionTranscriptScanner>.Instance).ScanAsync();
        // The reply marks s1 as created, which the sender counts as sent.
        var gateway = new FakeHttp((_, _) => FakeHttp.Json("""{"sessions":[{"sessionId":"s1","status":"created"}]}"""));
        var sender = new SessionCostSender(new SqliteTurnLedger(db), store, folders,
            new GatewaySessionCostClient(gateway.Factory(GatewayTurnSummaryClient.ClientName, "http://gw.test/api/")),
            NullLogger<SessionCostSender>.Instance);

        var sweep = await sender.SweepAsync();

        // The single assistant line makes one session, attempted and sent once, and its 40 input
        // tokens appear in the upload body.
        Assert.Equal((1, 1), (sweep.Attempted, sweep.Sent));
        Assert.Equal("/api/agent-ops/session-costs/p1", gateway.Seen[^1].Request.RequestUri!.AbsolutePath);
        Assert.Contains("\"inputTokens\":40", gateway.Seen[^1].Body);
        // Status reports the same sent count after the sweep.
        Assert.Equal(1, sender.Status().Sent);
    }

    // Gateway'e ulasilamayinca tarama ilk satirda durur; kalan satirlar olu uca tek tek gonderilmez
    [Fact]
    public async Task SweepStopsAtFirstRowWhenGatewayIsUnreachable()
    {
        var db = Database(dir);
        var work = Directory.CreateDirectory(Path.Combine(dir, "w")).FullName;
        var root = Directory.CreateDirectory(Path.Combine(dir, "projects", "p")).FullName;
        foreach (var id in new[] { "s1", "s2" })
            File.WriteAllText(Path.Combine(root, id + ".jsonl"),
                "{\"type\":\"assistant\",\"sessionId\":\"" + id + "\",\"cwd\":\"" + work + "\",\"timestamp\":\"2026-03-01T10:00:00Z\","
                + "\"message\":{\"id\":\"m" + id + "\",\"model\":\"gpt-oss-20b\",\"usage\":{\"input_tokens\":40,\"output_tokens\":2}}}\n");
        var folders = new SqliteWorkFolderStore(db);
        folders.Save(null, new WorkFolderInput(work, "claude-code", ["p1"], "developer", ["mcp"], false, 3600, []));
        var store = new SqliteSessionCostStore(db);
        await new SessionTranscriptScanner([new LocalSessionTranscriptSource(() => Path.Combine(dir, "projects"))], store,
            new ClaudeTurnSessionDriver(), NullLogger<SessionTranscriptScanner>.Instance).ScanAsync();
        // Every request throws a connection error.
        var gateway = new FakeHttp((_, _) => throw new HttpRequestException("baglanti reddedildi"));
        var sender = new SessionCostSender(new SqliteTurnLedger(db), store, folders,
            new GatewaySessionCostClient(gateway.Factory(GatewayTurnSummaryClient.ClientName, "http://gw.test/api/")),
            NullLogger<SessionCostSender>.Instance);

        var sweep = await sender.SweepAsync();

        // Two sessions are stored but only one request is made. The first failure ends the sweep,
        // so s2 is never attempted, and Stopped begins with Unavailable.
        Assert.Equal((1, 0, 1), (sweep.Attempted, sweep.Sent, gateway.Seen.Count));
        Assert.StartsWith("Unavailable", sweep.Stopped);
    }
}
