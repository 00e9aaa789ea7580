/*
 * Drives CliApp.RunAsync end to end with a fake HTTP handler, a test clock and a sleep that only
 * advances that clock, so wait loops with real intervals and timeouts finish at once. The
 * constructor writes an .mcp.json with a main conductor entry and a lane entry, which tests read
 * or overwrite. The Run helper records each request, checks the bearer token, and lets a test
 * answer by path and request count. This is how tests script a status that changes between polls.
 * Assertions cover usage errors, config errors, poll output and the exit code chosen for each
 * server answer.
 */
using System.Net;
using PriroTec.Conductor.Cli;

namespace PriroTec.Conductor.Tests.Cli;

public sealed class CliAppTests : TempDirTest
{
    private const string Token = "ts_pat_v1_secret";
    /// <summary>
    /// Holds the path and query of every request in the current Run, in order; Run clears it first.
    /// </summary>
    private readonly List<string> paths = [];

    /// <summary>
    /// The lane entry's URL path is the prefix that job waits poll; the lane test expects
    /// /mcp/lane/proj/s1/&lt;verb&gt;/j1.
    /// </summary>
    public CliAppTests() => File.WriteAllText(Path.Combine(dir, ".mcp.json"), $$$"""
        {"mcpServers": {
          "conductor": {"url": "http://conductor.test/mcp", "headers": {"Authorization": "Bearer {{{Token}}}"}},
          "conductor-lane": {"url": "http://conductor.test/mcp/lane/proj/s1", "headers": {"Authorization": "Bearer {{{Token}}}"} } } }
        """);

    [Theory]
    [InlineData("")]
    [InlineData("turns wait")]
    [InlineData("turns wait --coordinator a --interval 1s")]
    [InlineData("turns wait --coordinator a --timeout 0")]
    [InlineData("turns wait --coordinator a --until-closed t1")]
    [InlineData("builds wait --job")]
    [InlineData("locks wait --job j --until-closed t1")]
    [InlineData("builds wait --coordinator a")]
    public async Task Bad_usage_exits_2_with_the_usage(string args)
    {
        // The answer delegate throws, so these argument sets are expected to be rejected before
        // any request is answered.
        var (code, _, err) = await Run((_, _) => throw new InvalidOperationException(), args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(CliExitCodes.Usage, code);
        Assert.Contains(CliApp.Usage, err);
    }

    [Theory]
    [InlineData("turns wait --coordinator a --mcp-config none/.mcp.json", "")]
    [InlineData("builds wait --job j", """{"mcpServers":{"conductor":{"url":"http://x/mcp","headers":{"Authorization":"Bearer ts_pat_v1_a"}}}}""")]
    [InlineData("turns wait --coordinator a", """{"mcpServers":{"conductor":{"url":"http://x/api","headers":{"Authorization":"Bearer ts_pat_v1_a"}}}}""")]
    [InlineData("turns wait --coordinator a", """{"mcpServers":{"conductor":{"url":"http://x/mcp","headers":{"Authorization":"Bearer other"}}}}""")]
    public async Task A_missing_or_wrong_mcp_entry_exits_10(string args, string config)
    {
        // Rows with an empty config keep the constructor's file: one points --mcp-config at a
        // missing file. The others replace the file with one that has no lane entry for a job
        // wait, a URL ending in /api, or a different bearer value.
        if (config.Length > 0) File.WriteAllText(Path.Combine(dir, ".mcp.json"), config);
        var (code, _, err) = await Run((_, _) => throw new InvalidOperationException(), args.Split(' '));
        Assert.Equal(CliExitCodes.Config, code);
        Assert.StartsWith("enstruman: ", err);
    }

    [Fact]
    public async Task Turns_wait_coordinator_wakes_when_a_turn_awaits_its_coordinator()
    {
        // The first poll sees the turn running and the second sees it awaiting its coordinator,
        // which ends the wait after two requests. The coordinator name's space goes out
        // percent-encoded.
        var (code, output, _) = await Run((path, n) => FakeHttp.Json($$$"""
            {"turns":[{"id":"turn-1","taskRef":"T-7","phaseNumber":2,"standing":"{{{(n == 1 ? "running" : "awaiting-coordinator")}}}",
              "returnDelivery":{"status":"delivered","detail":"sent","line":3}}],"warnings":[]}
            """), "turns", "wait", "--coordinator", "coord a");
        Assert.Equal(0, code);
        Assert.Equal("turn=turn-1 task=T-7 phase=2 issue=- status=delivered line=3 build=- signal=- detail=sent", output.Trim());
        Assert.Equal(["/turns?coordinator=coord%20a&groupLimit=100&cardLimit=100", "/turns?coordinator=coord%20a&groupLimit=100&cardLimit=100"], paths);
    }

    [Fact]
    public async Task Turns_wait_until_closed_ends_when_every_turn_is_released()
    {
        // Answers depend on the path without the query: /turns/gone is always a 404, reported as
        // not-found rather than failing the run. t1 stays open until the third request overall,
        // and four requests are expected across both watched turns.
        var (code, output, _) = await Run((path, n) => path == "/turns/gone"
            ? FakeHttp.Json("""{"title":"turn.not.found","status":404}""", HttpStatusCode.NotFound)
            : FakeHttp.Json($$"""{"turnId":"t1","createdAt":"2025-01-01T00:00:00Z","closedAt":{{(n < 3 ? "null" : "\"2025-01-02T00:00:00Z\"")}},"rosterMeasured":true,"hostAlive":true}"""),
            "turns", "wait", "--until-closed", "t1", "--until-closed", "gone");
        Assert.Equal(0, code);
        Assert.Equal(["closed=t1 status=closed at=2025-01-02T00:00:00.0000000+00:00", "closed=gone status=not-found at=-"], Lines(output));
        Assert.Equal(4, paths.Count);
    }

    [Theory]
    [InlineData("builds")]
    [InlineData("locks")]
    public async Task Lane_job_wait_polls_the_lane_route_until_done(string verb)
    {
        // The first answer is queued and the second is done, so exactly two polls are expected,
        // both on the lane route.
        var (code, output, _) = await Run((path, n) => FakeHttp.Json(n == 1
            ? """{"id":"j1","status":"queued","outcome":null,"class":null,"queuePosition":1}"""
            : """{"id":"j1","status":"done","outcome":"Failed","class":"unmeasured"}"""), verb, "wait", "--job", "j1");
        Assert.Equal(0, code);
        Assert.Equal("job=j1 status=done outcome=Failed class=unmeasured", output.Trim());
        Assert.All(paths, p => Assert.Equal($"/mcp/lane/proj/s1/{verb}/j1", p));
        Assert.Equal(2, paths.Count);
    }

    /// <summary>
    /// A 404 means nothing to watch only when its title belongs to the verb waited on; a build
    /// title on a locks wait is unexpected. A numeric status or an array body is unexpected, and a
    /// page total above the returned turns is a truncation.
    /// </summary>
    [Theory]
    [InlineData("builds", 404, """{"title":"build.not.found","detail":"yok"}""", CliExitCodes.NothingToWatch)]
    [InlineData("locks", 404, """{"title":"lane.lock.not.found"}""", CliExitCodes.NothingToWatch)]
    [InlineData("locks", 404, """{"title":"build.not.found"}""", CliExitCodes.UnexpectedResponse)]
    [InlineData("builds", 401, "{}", CliExitCodes.Unauthorized)]
    [InlineData("builds", 403, "{}", CliExitCodes.Forbidden)]
    [InlineData("builds", 503, "", CliExitCodes.Unavailable)]
    [InlineData("builds", 200, """{"id":"j1","status":2}""", CliExitCodes.UnexpectedResponse)]
    [InlineData("builds", 200, "[]", CliExitCodes.UnexpectedResponse)]
    [InlineData("turns", 200, """{"turns":[],"page":{"total":3,"limit":1,"nextOffset":1}}""", CliExitCodes.Truncated)]
    [InlineData("turns", 409, """{"title":"turn.coordinator.query.ambiguous"}""", CliExitCodes.AmbiguousCoordinator)]
    [InlineData("turns", 200, """{"turns":[{"id":"t","standing":"cooled"}]}""", CliExitCodes.NothingToWatch)]
    [InlineData("turns", 200, """{"turns":[],"handedOverTurns":[{"dispatchId":"d","coordinatorAddress":"b","handedOverAt":"2025-01-01T00:00:00Z"}]}""", CliExitCodes.HandedOver)]
    public async Task Answers_map_to_exit_codes(string verb, int status, string body, int expected)
    {
        string[] args = verb == "turns" ? ["turns", "wait", "--coordinator", "a"] : [verb, "wait", "--job", "j1"];
        var (code, _, err) = await Run((_, _) => FakeHttp.Json(body, (HttpStatusCode)status), args);
        Assert.Equal(expected, code);
        // No exit path may print the bearer token to stderr.
        Assert.DoesNotContain(Token, err);
    }

    [Fact]
    public async Task An_unfinished_job_times_out_with_3_and_an_unreachable_service_gives_14()
    {
        // Each fake sleep adds its span to the test clock, so the 25-second limit passes without
        // real waiting.
        var (code, _, err) = await Run((_, _) => FakeHttp.Json("""{"id":"j1","status":"running"}"""), "locks", "wait", "--job", "j1", "--timeout", "25s");
        Assert.Equal(CliExitCodes.Timeout, code);
        Assert.Contains("zaman asimi: 25s", err);
        Assert.Equal(4, paths.Count); // 0, 10, 20, 25. saniye

        (code, _, _) = await Run((_, _) => throw new HttpRequestException("refused"), "builds", "wait", "--job", "j1");
        Assert.Equal(CliExitCodes.Unreachable, code);
    }

    /// <summary>
    /// A closedAt value means closed. With rosterMeasured true and hostAlive false or absent, the
    /// turn has ended; when the roster was not measured, or the flag is absent, the turn stays
    /// open.
    /// </summary>
    [Theory]
    [InlineData("""{"turnId":"t","createdAt":"2025-01-01T00:00:00Z","rosterMeasured":true,"hostAlive":true}""", "open")]
    [InlineData("""{"turnId":"t","rosterMeasured":true,"hostAlive":false}""", "ended")]
    [InlineData("""{"turnId":"t","rosterMeasured":true}""", "ended")]
    [InlineData("""{"turnId":"t","rosterMeasured":false}""", "open")]
    [InlineData("""{"turnId":"t"}""", "open")]
    [InlineData("""{"turnId":"t","closedAt":"2025-01-01T00:00:00Z"}""", "closed")]
    public void Turn_closure_is_read_from_the_turn_detail(string body, string status) =>
        Assert.Equal(status, TurnClosure.Parse("t", body).Status);

    [Theory]
    [InlineData("90s", 90)]
    [InlineData("45", 45)]
    [InlineData("30m", 1800)]
    [InlineData("2H", 7200)]
    [InlineData("0", -1)]
    [InlineData("1.5m", -1)]
    [InlineData("-5s", -1)]
    [InlineData("3d", -1)]
    [InlineData("", -1)]
    public void Durations_parse_whole_seconds_minutes_and_hours(string text, int seconds)
    {
        // A -1 row marks text that must fail to parse: zero, a fraction, a sign, a day suffix or
        // empty text. Accepted text is whole seconds, minutes or hours, with the unit letter in
        // either case, and bare numbers are seconds.
        Assert.Equal(seconds > 0, CliDuration.TryParse(text, out var value));
        if (seconds > 0) Assert.Equal(TimeSpan.FromSeconds(seconds), value);
    }

    private async Task<(int Code, string Out, string Err)> Run(Func<string, int, HttpResponseMessage> answer, params string[] args)
    {
        paths.Clear();
        var clock = new TestClock { Now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero) };
        var handler = new FakeHttp((request, _) =>
        {
            Assert.Equal(Token, request.Headers.Authorization?.Parameter);
            paths.Add(request.RequestUri!.PathAndQuery);
            // The answer gets the path without the query and the 1-based number of this request
            // within the run.
            return answer(request.RequestUri.AbsolutePath, paths.Count);
        });
        var (output, errors) = (new StringWriter(), new StringWriter());
        var code = await CliApp.RunAsync(args, output, errors, dir, CancellationToken.None, handler, clock,
            (span, _) => { clock.Now += span; return Task.CompletedTask; });
        return (code, output.ToString(), errors.ToString());
    }

    private static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
