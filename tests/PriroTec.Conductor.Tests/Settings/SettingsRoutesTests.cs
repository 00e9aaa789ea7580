/*
 * Starts a fake gateway whose PAT validation endpoint grants the coordinate scope, the lane scope
 * or nothing, depending on the token. The conductor host then runs against this gateway. A
 * dashboard link is exchanged for a session cookie. Send attaches that cookie, or a bearer PAT
 * when one is given, and each call goes through the real host pipeline.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PriroTec.Conductor.Auth;

namespace PriroTec.Conductor.Tests.Settings;

// servis bastan baslar: dashboard linki, Gateway'de PAT dogrulama, makine ayari, secret, klon/kok, yol, izin kurali
public sealed class SettingsRoutesTests : TempDirTest
{
    [Fact]
    public async Task Settings_routes_run_through_the_host_with_session_and_gateway_pats()
    {
        await using var fake = await TestHosts.StartLocalAsync(gateway => gateway.MapPost("/api/identity/pat/validate", async (HttpContext c) =>
        {
            // The fake reads the credential field. The coord token gets the coordinate scope, the
            // lane token gets the lane scope, and any other token is reported invalid with null
            // scopes.
            var pat = (await c.Request.ReadFromJsonAsync<Dictionary<string, string>>())!["credential"];
            var scopes = pat == "ts_pat_v1_coord" ? "p:conductor:coordinate" : pat == "ts_pat_v1_lane" ? "p:conductor:lane" : null;
            return Results.Json(new { succeeded = true, result = new { valid = scopes is not null, scopes, keyId = "k1", userName = "u" } });
        }));
        var repo = Directory.CreateDirectory(Path.Combine(dir, "roots", "a")).FullName;
        Git(repo, "init", "-q");
        var data = Path.Combine(dir, "data");
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            var b = app.Urls.Single() + "/conductor";
            // Redirects and automatic cookies are off, so the Set-Cookie on the link response can
            // be read and the cookie sent by hand.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            var link = await http.GetAsync(app.Urls.Single() + DashboardSessions.LinkPath(app.Services.GetRequiredService<DashboardSessions>().IssueLink()));
            // Only the name=value part before the first semicolon is kept for the Cookie header.
            var cookie = link.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
            async Task<HttpResponseMessage> Send(HttpMethod m, string path, object? body = null, string? pat = null)
            {
                var req = new HttpRequestMessage(m, b + path) { Content = body is null ? null : JsonContent.Create(body) };
                // Cookie and bearer never travel together, so a PAT request is judged on the PAT
                // alone.
                if (pat is null) req.Headers.Add("Cookie", cookie); else req.Headers.Authorization = new("Bearer", pat);
                return await http.SendAsync(req);
            }

            // The coordinate scope may read machine settings, the lane scope is forbidden, and an
            // invalid token is unauthorized.
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "/machine-settings", pat: "ts_pat_v1_coord")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "/machine-settings", pat: "ts_pat_v1_lane")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "/machine-settings", pat: "ts_pat_v1_bad")).StatusCode);
            // Even a coordinate PAT may not overwrite the gateway PAT secret.
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Put, "/secrets/gateway.pat", new { value = "x" }, "ts_pat_v1_coord")).StatusCode);

            var put = await Send(HttpMethod.Put, "/secrets/discovery.anthropic.api.key", new { value = "sk-secret-123" });
            // The stored value must appear neither in the response body nor in secrets.dat.
            Assert.DoesNotContain("sk-secret-123", await put.Content.ReadAsStringAsync());
            Assert.DoesNotContain("sk-secret-123", File.ReadAllText(Path.Combine(data, "secrets.dat")));
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Put, "/machine-settings/worktree.root", new { value = Directory.CreateDirectory(Path.Combine(dir, "wt")).FullName })).StatusCode);
            // Health is read after these writes and must report complete.
            Assert.Contains("\"complete\":true", await http.GetStringAsync(b + "/health"));

            // The checkout registers the git repo created above for project p. The roots route
            // then adds its parent folder for project q and reports one added entry.
            Assert.Contains("\"created\":true", await (await Send(HttpMethod.Post, "/project-checkouts", new { project = "p", path = repo })).Content.ReadAsStringAsync());
            Assert.Contains("\"added\":1", await (await Send(HttpMethod.Put, "/project-roots/q", new { path = Path.GetDirectoryName(repo) })).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Put, "/runner-paths/claude/wsl", new { path = "/usr/bin/claude" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/turn-permissions/rules", new { rule = "Bash(npm test *)", intent = "do" })).StatusCode);
            Assert.Contains("Bash(npm test *)", await (await Send(HttpMethod.Get, "/turn-permissions")).Content.ReadAsStringAsync());
        }, $"--Conductor:Gateway:ApiBase={fake.Urls.Single()}/api", "--Conductor:Gateway:Pat=ts_pat_v1_service");
    }
}
