/*
 * Starts the conductor host on a temporary directory and writes one finished build job straight
 * into the registered IBuildJobStore. It then signs in through a dashboard session link and reads
 * the same job back through the detail route, the filtered list route and the stats route. Each
 * data row pairs a stored gate outcome and measurement class with the outcome name the routes
 * should report, and with whether the job counts as evidence: a red subject result and a pass do,
 * an instrument error does not.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Tests.Builds;

/// <summary>GET /conductor/builds yollari gercek servisle; kirmizi build olculmus kanittir.</summary>
public sealed class BuildRouteTests : TempDirTest
{
    [Theory]
    [InlineData(BuildGateOutcome.Red, BuildMeasurementClass.Subject, "failed", true)]
    [InlineData(BuildGateOutcome.Passed, null, "passed", true)]
    [InlineData(BuildGateOutcome.Error, BuildMeasurementClass.Instrument, "error", false)]
    public async Task Build_routes_list_and_detail_a_stored_job(BuildGateOutcome outcome, BuildMeasurementClass? cls, string wire, bool evidence)
    {
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            // Five minutes back keeps the job inside the one-day stats range queried below.
            var at = DateTimeOffset.UtcNow.AddMinutes(-5);
            app.Services.GetRequiredService<IBuildJobStore>().Insert(new BuildJobRecord("j1",
                new BuildRequest("p", "app", "s", "developer", 1, 2, BuildTreeKind.Verify, "/repo",
                    Origin: new BuildRequestOrigin(BuildRequestOrigin.LaneRequest, Lane: "A")),
                BuildJobStatus.Done, "/tree", at, StartedAt: at, FinishedAt: at.AddMinutes(1), Outcome: outcome, Class: cls,
                Identity: new BuildMeasurementIdentity("t", ["dotnet-build X.sln"], "linux-x64")));
            var baseUri = new Uri(app.Urls.Single());
            using var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = baseUri };
            // Following the issued link is expected to leave a session cookie in the container, so
            // the later GETs are signed in.
            await http.GetAsync(app.Services.GetRequiredService<DashboardSessions>().IssueLinkUri(baseUri));

            using var detail = JsonDocument.Parse(await http.GetStringAsync("/conductor/builds/j1"));
            var job = detail.RootElement.GetProperty("job");
            Assert.Equal((wire, evidence), (job.GetProperty("outcome").GetString(), job.GetProperty("evidence").GetBoolean()));
            // Each filter matches the stored record (done, verify tree, lane A), so a total of one
            // shows that all three filters accept it.
            using var list = JsonDocument.Parse(await http.GetStringAsync("/conductor/builds?status=done&tree=verify&lane=A"));
            Assert.Equal(1, list.RootElement.GetProperty("total").GetInt32());
            using var stats = JsonDocument.Parse(await http.GetStringAsync("/conductor/builds/stats?range=1d"));
            // The volume map is keyed by the same outcome name that the detail route returns.
            Assert.Equal(1, stats.RootElement.GetProperty("summary").GetProperty("volume").GetProperty(wire).GetInt32());
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/conductor/builds/none")).StatusCode);
        });
    }
}
