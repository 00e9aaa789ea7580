/*
 * Runs one end-to-end scenario. A local fake Gateway is started whose minimal API routes return
 * fixed success envelopes, and the Conductor host is pointed at it through command-line settings.
 * The test then drives the host's HTTP endpoints under /conductor/. The questions list is shared
 * between the fake pending route and the test body, so adding to it between requests changes what
 * the Gateway returns next. The steps build on each other: the pending baseline read, then the new
 * question, then the mark-read call. The project root is registered only after the readiness
 * checks.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PriroTec.Conductor.Pending;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Tests.Work;

// Servis kendi baslangiciyla kalkar; is panosu, bekleyenler, issue, hazirlik ve tepsi bildirimi sahte Gateway uzerinden
public sealed class WorkBoardHostTests : TempDirTest
{
    /// <summary>
    /// Single issue served by both the list route and the by-ref route; its number 7 is what the
    /// issue endpoint assertion expects back.
    /// </summary>
    private static readonly object Issue = new
    {
        id = 1, project = "demo", issueRef = "ISS-1", title = "talep", source = "manual", number = 7, kind = "bug",
        openedAt = "2026-01-01T00:00:00Z", progress = "open", linkedTaskRefs = Array.Empty<string>(),
    };

    // Gateway zarfi
    private static IResult Ok(object result) => Results.Json(new { succeeded = true, result });

    /// <summary>
    /// createdAt and lastActivityAt are both set to the given time, so tasks 3 and 4 differ only in
    /// number and date.
    /// </summary>
    private static object Task(int n, string at) => new
    {
        number = n, taskRef = "DEM-" + n, title = "t" + n, status = "todo", ownerRole = "developer", type = "feature",
        project = "demo", app = "app", module = "", createdAt = at, lastActivityAt = at,
    };

    [Fact]
    public async Task WorkBoard_Pending_Issues_Readiness_Notice_RunThroughTheHost()
    {
        // Captured by the pending route's lambda, which runs on each request, so items and the
        // count in sources reflect the list's contents at that moment.
        var questions = new List<object>();
        await using var gateway = await TestHosts.StartLocalAsync(gateway =>
        {
            // Route parameters are ignored; every project and ref gets the same canned answer.
            gateway.MapGet("/api/agent-ops/issues/{p}", () => Ok(new { items = new[] { Issue }, total = 1 }));
            gateway.MapGet("/api/agent-ops/issues/{p}/ref/{r}", () => Ok(new { issue = Issue, criteria = Array.Empty<object>(), links = Array.Empty<object>() }));
            gateway.MapGet("/api/agent-ops/tasks", () => Ok(new { items = new[] { Task(3, "2026-01-03T00:00:00Z"), Task(4, "2026-01-04T00:00:00Z") }, total = 2 }));
            // Every task reports an empty phase list.
            gateway.MapGet("/api/agent-ops/tasks/{n}/phases", () => Ok(Array.Empty<object>()));
            gateway.MapGet("/api/agent-ops/pending", () => Ok(new
            {
                project = "demo", coverage = "complete", readAt = DateTimeOffset.UtcNow, items = questions,
                sources = new[] { new { kind = "question", read = true, count = questions.Count, total = questions.Count } },
            }));
        });

        // dir comes from TempDirTest. The trailing arguments aim the Gateway client at the fake
        // server, turn auth enforcement off and leave the worktree root empty, which the readiness
        // check is expected to flag as broken.
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            // The trailing slash keeps relative paths such as "work/overview" under /conductor/
            // instead of replacing that segment.
            using var http = new HttpClient { BaseAddress = new Uri(app.Urls.Single() + "/conductor/") };
            var board = JsonNode.Parse(await http.GetStringAsync("work/overview?project=demo&filter=acik&limit=1"))!;
            // With limit=1 and no offset, next is 1, the offset of the following page, while total
            // counts every matching row.
            Assert.Equal((3, 1), (board["page"]!["total"]!.GetValue<int>(), board["page"]!["next"]!.GetValue<int>()));
            Assert.Equal("DEM-4", board["rows"]![0]!["task"]!["taskRef"]!.GetValue<string>());

            // ilk okuma taban kurar; sonra gelen soru okundu isaretlenene dek okunmamis kalir
            async Task<bool> ReadFlag() => JsonNode.Parse(await http.GetStringAsync("pending?project=demo"))!["items"]![0]!["read"]!.GetValue<bool>();
            await http.GetStringAsync("pending?project=demo");
            // The key matches the address fields (task ref / phase / ordinal), and the same key is
            // used for mark-read and the notice assertion.
            questions.Add(new { key = "DEM-3/1/1", group = "tasks", kind = "question", title = "soru", blocking = true, waitingSince = "2026-01-05T00:00:00Z",
                address = new { taskRef = "DEM-3", phaseNumber = 1, questionOrdinal = 1 } });
            Assert.False(await ReadFlag());
            var marked = await http.PostAsJsonAsync("pending/read", new { project = "demo", keys = new[] { "DEM-3/1/1" } });
            // marked reports how many of the posted keys were applied; one key yields 1.
            Assert.Equal(1, JsonNode.Parse(await marked.Content.ReadAsStringAsync())!["marked"]!.GetValue<int>());
            Assert.True(await ReadFlag());

            var issue = JsonNode.Parse(await http.GetStringAsync("issues/demo/ref/ISS-1"))!;
            Assert.Equal(7, issue["issue"]!["number"]!.GetValue<int>());

            // hazirlik: kurulum boslugu ve kayitsiz klon kirik, Gateway bekleyenler ucu cevap veriyor
            var checks = JsonNode.Parse(await http.GetStringAsync("readiness?project=demo"))!["checks"]!.AsArray();
            // First throws if the check key is absent, so a missing check fails the test rather
            // than passing silently.
            string Result(string key) => checks.First(c => c!["key"]!.GetValue<string>() == key)!["result"]!.GetValue<string>();
            Assert.Equal(("broken", "broken", "ok"), (Result("makine.worktree-root"), Result("proje.klonlar"), Result("proje.bekleyenler-ucu")));

            // tepsi dinlemeye baslayinca yoklama kayitli projenin yeni blocking kalemi icin bildirim yayinlar
            app.Services.GetRequiredService<IProjectRootStore>().Set("demo", dir);
            // TrySetResult keeps only the first notice; later callbacks from repeated polls are
            // ignored instead of throwing.
            var notice = new TaskCompletionSource<PendingNotice>();
            // Disposing the subscription stops listening after the assertion, and the 30 second
            // bound turns a missing notice into a timeout failure instead of a hang.
            using (app.Services.GetRequiredService<PendingNoticeHub>().Listen(n => notice.TrySetResult(n)))
                Assert.Equal("DEM-3/1/1", (await notice.Task.WaitAsync(TimeSpan.FromSeconds(30))).Lead.Key);
        }, $"--Conductor:Gateway:ApiBase={gateway.Urls.Single()}/api", "--Conductor:Gateway:Pat=ts_pat_v1_test", "--Conductor:Auth:Enforce=false", "--Conductor:Worktree:Root=");
    }
}
