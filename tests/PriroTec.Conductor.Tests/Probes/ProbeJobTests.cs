/*
 * Exercises the conductor's probe services against real SQLite stores on a per-test database. It
 * covers background run jobs, host-stop cancellation, measured history readers, creation
 * rejections, the GPU lock, register archive and backfill, campaign planning and storage, fixture
 * seeding and one HTTP endpoint. ProbeRunRunner and ProbeRunService are wired by hand with stub
 * execution services, so job progress is observed only through the run store and GPU lock
 * snapshots. The last test starts a full conductor host and signs in through a dashboard link
 * before calling the API.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Probes;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Tests.Probes;

/// <summary>Probe isleri gercek SQLite depolariyla: kosu, tablo arsivi/aktarimi, zarf dondurma, GPU kilidi.</summary>
public sealed class ProbeJobTests : TempDirTest
{
    /// <summary>
    /// Created from the test's temp directory in the constructor and shared by every store a test
    /// builds, so they all see the same tables.
    /// </summary>
    private readonly SqliteConnectionFactory db;

    public ProbeJobTests()
    {
        db = Database(dir);
    }

    /// <summary>
    /// Completes at once with the prepared result, ignoring the run, progress and token.
    /// </summary>
    private sealed class FixedExecution(RunbookOrchestrationResult result) : IProbeExecutionService
    {
        public Task<RunbookOrchestrationResult> ExecuteAsync(ProbeRunRecord run, IProgress<ProbeStepEvent>? progress = null,
            CancellationToken ct = default) => Task.FromResult(result);
    }

    // Durma belirteci kesene kadar bekleyen yurutme.
    private sealed class HangingExecution : IProbeExecutionService
    {
        public async Task<RunbookOrchestrationResult> ExecuteAsync(ProbeRunRecord run, IProgress<ProbeStepEvent>? progress = null,
            CancellationToken ct = default)
        {
            await Task.Delay(Timeout.Infinite, ct);
            // The infinite delay only ends by throwing on cancellation, so this line is never
            // reached.
            return null!;
        }
    }

    /// <summary>
    /// StopApplication cancels ApplicationStopping, which is the signal the cancellation test
    /// relies on; the started and stopped tokens never fire.
    /// </summary>
    private sealed class StoppingLifetime : IHostApplicationLifetime
    {
        private readonly CancellationTokenSource stopping = new();
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => stopping.Token;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() => stopping.Cancel();
    }

    /// <summary>
    /// Builds a completed run of the given kind with the given outcome JSON and the same time in
    /// all three of its time fields.
    /// </summary>
    private static ProbeRunRecord Completed(string id, string kind, string outcome, DateTimeOffset at) =>
        new(id, "m", ProbeRunStatus.Completed, ProbePlanType.NewCandidate, null, "", "", outcome, "{}", null, null, "[]", "[]", "{}", null,
            at, at, at, Kind: kind);

    /// <summary>
    /// Builds an orchestrator register cell for model m with score 3/3 on the given axis, class and
    /// time.
    /// </summary>
    private static ProbeRegisterCell Cell(string axis, string cls, DateTimeOffset at) =>
        new("m", axis, "cli-curate", "unknown", cls, "3/3", "run/r1", null, "orchestrator", null, at, 1);

    [Fact]
    public async Task Run_job_executes_in_background_writes_register_cell_and_frees_gpu()
    {
        var runs = new SqliteProbeRunStore(db);
        var register = new SqliteProbeRegisterStore(db);
        var gpu = new GpuResourceLock();
        var envelopes = new SqliteEnvelopeProfileStore(db);
        // Stored under model m, the model the created run uses, so that run's missing fields can
        // be filled from this profile.
        envelopes.Upsert(new EnvelopeProfile("m", "path", 40000, 30000, 8000, "declared", null, null, "katalog", DateTimeOffset.UtcNow));
        // A single Pass on axis yol is what the runner writes into the register. It must appear
        // there as GECER, with run/ plus the run id as its evidence reference.
        var result = new RunbookOrchestrationResult("m",
            [new AxisRunResult("yol", RunbookOutcomeClass.Pass, null, 0, "ok") { Topology = "cli-curate", Reasoning = "unknown", ScoreText = "3/3" }],
            "i1", new Dictionary<string, string>(), null!, [], true, 1);
        var runner = new ProbeRunRunner(runs, register, new SqliteProbeRunStepStore(db), new FixedExecution(result), new ProbeJobRegistry(), gpu);
        var service = new ProbeRunService(runs, runner, gpu, envelopes, new SqliteProbeFixtureStore(db));

        var created = service.Create(new CreateProbeRunBody("m", "custom_axes", ["yol"], "", "", null, true, MaxOutput: 6000));
        Assert.Null(created.Rejection);
        Assert.Equal(6000, created.Value!.MaxOutputTokens);   // istek profili ezer
        Assert.Equal(40000, created.Value.ContextLength);      // eksik alan profilden dolar

        var id = created.Value.Id;
        // Create returns before the background job ends, so the test polls every 50 ms for at most
        // 100 rounds, about five seconds.
        for (var i = 0; i < 100 && runs.Get(id)!.Status != ProbeRunStatus.Completed; i++) await Task.Delay(50);
        Assert.Equal(ProbeRunStatus.Completed, runs.Get(id)!.Status);
        // The GPU lock must be free again once the job has completed.
        Assert.False(gpu.Snapshot().Busy);
        var cell = Assert.Single(register.ByModel("m"));
        Assert.Equal(("GECER", "run/" + id), (cell.ResultClass, cell.EvidenceRef));
    }

    [Fact]
    public async Task Run_job_is_cancelled_when_the_host_stops_and_drain_returns()
    {
        var runs = new SqliteProbeRunStore(db);
        var gpu = new GpuResourceLock();
        var lifetime = new StoppingLifetime();
        var runner = new ProbeRunRunner(runs, new SqliteProbeRegisterStore(db), new SqliteProbeRunStepStore(db), new HangingExecution(),
            new ProbeJobRegistry(), gpu, lifetime);
        var service = new ProbeRunService(runs, runner, gpu, new SqliteEnvelopeProfileStore(db), new SqliteProbeFixtureStore(db));

        var id = service.Create(new CreateProbeRunBody("m", "custom_axes", ["yol"], "", "", null, true)).Value!.Id;
        // HangingExecution never returns by itself, so only this stop signal can end the run,
        // which must then be Cancelled with the GPU released.
        lifetime.StopApplication();
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await runner.DrainAsync(budget.Token);   // kesilmeyen kosu drenaji tavana kadar bekletir

        Assert.Equal(ProbeRunStatus.Cancelled, runs.Get(id)!.Status);
        Assert.False(gpu.Snapshot().Busy);
    }

    [Fact]
    public void Measured_history_counts_only_other_config_runs_beyond_the_history_depth()
    {
        var runs = new SqliteProbeRunStore(db);
        var now = DateTimeOffset.UtcNow;
        string[] hashes = ["h0", "h1", "h1", "h1", "h1"];   // en eskisi baska config'te, dordu ayni config'te
        for (var i = 0; i < hashes.Length; i++)
        {
            // Each outcome records its config content hash under diskConfig. The effort runs also
            // carry judgment and acceptance blocks, and the ceiling runs only the hash.
            var disk = "\"diskConfig\":{\"contentHash\":\"" + hashes[i] + "\"}";
            runs.Insert(Completed("e" + i, "effort",
                "{\"verdict\":\"ETKISIZ\",\"detail\":{" + disk + ",\"judgment\":{\"classes\":[]},\"acceptance\":{\"judgment\":{}}}}", now.AddMinutes(i)));
            runs.Insert(Completed("c" + i, "ceiling", "{\"verdict\":\"TAVAN_YOK\",\"detail\":{" + disk + "}}", now.AddMinutes(i)));
        }

        // Four runs share h1 yet only three come back as same-config, and OtherCount stays 1 for
        // the h0 run. So the oldest h1 run, beyond the depth, is counted in neither.
        var effort = new MeasuredEffortReader(runs).History("m");
        var ceiling = new MeasuredCeilingReader(runs).History("m");
        Assert.Equal((3, 1), (effort.SameConfig.Count, effort.OtherCount));
        Assert.Equal((3, 1), (ceiling.SameConfig.Count, ceiling.OtherCount));
    }

    /// <summary>
    /// Each row hits one rejection: empty model, no axes, an unknown axis, axes from two families
    /// together, and finally a valid request made while the GPU is held.
    /// </summary>
    [Theory]
    [InlineData("", "yol", "probe.model.required")]
    [InlineData("m", "", "probe.axes.required")]
    [InlineData("m", "bilinmeyen", "probe.axis.unknown")]
    [InlineData("m", "yol,kabiliyet/kod", "probe.axis.family.mixed")]
    [InlineData("m", "yol", "probe.gpu.busy")]
    public void Run_create_rejects_before_storing(string model, string axes, string code)
    {
        var runs = new SqliteProbeRunStore(db);
        var gpu = new GpuResourceLock();
        // The lock is taken before any request, so the last row, which passes every other check,
        // is refused for the busy GPU.
        gpu.TryAcquire(GpuLockHolder.Of("screen", "s1", "m", "ceiling", "ceiling", DateTimeOffset.UtcNow));
        var service = new ProbeRunService(runs, null!, gpu, new SqliteEnvelopeProfileStore(db), new SqliteProbeFixtureStore(db));
        // Axes are split on commas with empty entries dropped, so the empty string gives an empty
        // axis list.
        var outcome = service.Create(new CreateProbeRunBody(model, "", axes.Split(',', StringSplitOptions.RemoveEmptyEntries), "", "", null, true));
        Assert.Equal(code, outcome.Rejection?.Code);
        // A count of zero shows every rejection came before the run was inserted.
        Assert.Equal(0, runs.Count());
    }

    [Fact]
    public void Gpu_lock_admits_one_holder_and_a_failed_handoff_frees_it()
    {
        var gpu = new GpuResourceLock();
        var holder = GpuLockHolder.Of("screen", "s1", "m", "ceiling", "ceiling", DateTimeOffset.UtcNow);
        Assert.True(gpu.TryAcquire(holder));
        // A second holder is refused while the first stays in place as the snapshot's holder.
        Assert.False(gpu.TryAcquire(GpuLockHolder.Of("probe-run", "r1", "m", "yol", "yol", DateTimeOffset.UtcNow)));
        Assert.Same(holder, gpu.Snapshot().Holder);
        // HandOff lets the failing action's exception through and still leaves the lock free.
        Assert.Throws<InvalidOperationException>(() => gpu.HandOff(() => throw new InvalidOperationException()));
        Assert.False(gpu.Snapshot().Busy);
    }

    [Fact]
    public void Register_archive_hides_cell_and_fresh_write_restores_it()
    {
        var store = new SqliteProbeRegisterStore(db);
        var service = new ProbeRegisterService(store);
        store.Upsert(Cell("yol", "GECER", DateTimeOffset.UtcNow));

        // A blank reason is rejected with its code. Archiving then hides the cell from ByModel,
        // and a second archive of the same key finds no cell.
        Assert.Equal("probe.register.reason.required", service.ArchiveCell(new ArchiveCellBody("m", "yol", "cli-curate", "unknown", " ")).Rejection?.Code);
        Assert.True(service.ArchiveCell(new ArchiveCellBody("m", "yol", "cli-curate", "unknown", "yanlis olcum")).Value!.Archived);
        Assert.Empty(store.ByModel("m"));
        Assert.Equal("probe.register.cell.not.found", service.ArchiveCell(new ArchiveCellBody("m", "yol", "cli-curate", "unknown", "x")).Rejection?.Code);

        // A fresh upsert to the archived key makes the cell visible again with the new class, and
        // ListAll holds only that one cell.
        store.Upsert(Cell("yol", "RED-E", DateTimeOffset.UtcNow));
        Assert.Equal("RED-E", Assert.Single(store.ListAll()).ResultClass);
    }

    [Fact]
    public void Register_backfill_imports_payload_and_skips_older_orchestrator_rows()
    {
        var store = new SqliteProbeRegisterStore(db);
        var now = DateTimeOffset.UtcNow;
        store.Upsert(Cell("yol", "GECER", now));
        // The yol row is a day older than the stored orchestrator cell and is skipped; the
        // kabiliyet/kod row is new and imported. That gives one imported and one skipped, and the
        // stored yol class stays GECER.
        var payload = $$"""
            { "rows": [
              { "model_key": "m", "axis": "yol", "topology": "cli-curate", "result_class": "RED-E", "evidence_ref": "run/old", "evidence_at": "{{now.AddDays(-1):O}}" },
              { "model_key": "m", "axis": "kabiliyet/kod", "topology": "cli-curate", "result_class": "OLCULDU", "evidence_ref": "run/k", "set_count": 2,
                "score_note": { "code": "probe.axis.score", "params": { "passed": true }, "text": "2/2" } } ] }
            """;
        var report = new ProbeRegisterService(store).Backfill(payload).Value!;
        Assert.Equal((1, 1, "request-body"), (report.Imported, report.Skipped, report.Source));
        Assert.Equal("GECER", store.ByModel("m").Single(c => c.Axis == "yol").ResultClass);
        // Imported cells carry backfill as their source.
        Assert.Equal("backfill", store.ByModel("m").Single(c => c.Axis == "kabiliyet/kod").Source);
        Assert.Equal("True", store.ByModel("m").Single(c => c.Axis == "kabiliyet/kod").Score!.Params["passed"]?.ToString()); // bool param gidip gelir
    }

    [Fact]
    public void Campaign_planner_waits_for_the_operator_on_one_blocked_canary_and_holds_on_two()
    {
        var now = DateTimeOffset.UtcNow;
        // The campaign has one completed canary step. With the count passed as Next's second
        // argument at zero, the next step is ReviewSet1; at one the status is AwaitingOperator; at
        // two it is Held.
        var campaign = new ProbeCampaignRecord("c1", "m", "v1", null, """{"arms":["review"],"canaryCases":["a"]}""", CampaignStatus.Running,
            [new CampaignStep(CampaignStepRole.Canary, "r1", "completed", "GECER", "h")], null, now, now);
        Assert.Equal(CampaignStepRole.ReviewSet1, ProbeCampaignPlanner.Next(campaign, 0).NextStep);
        Assert.Equal(CampaignStatus.AwaitingOperator, ProbeCampaignPlanner.Next(campaign, 1).Status);
        Assert.Equal(CampaignStatus.Held, ProbeCampaignPlanner.Next(campaign, 2).Status);
    }

    [Theory]
    [InlineData(CampaignStatus.Held)]
    [InlineData(CampaignStatus.CanaryOnlyCompleted)]
    [InlineData(CampaignStatus.AwaitingOperator)]
    public void Campaign_store_keeps_every_planner_status(CampaignStatus status)
    {
        var now = DateTimeOffset.UtcNow;
        var store = new SqliteProbeCampaignStore(db);
        // Each planner status must round-trip through the SQLite campaign store unchanged.
        store.Upsert(new ProbeCampaignRecord("c1", "m", "v1", null, "{}", status,
            [new CampaignStep(CampaignStepRole.Canary, "r1", "completed", "GECER", "h")], null, now, now));
        Assert.Equal(status, store.Get("c1")!.Status);
    }

    [Fact]
    public void Fixture_package_seeds_once_and_the_run_store_sees_its_latest_version()
    {
        var pack = Path.Combine(dir, "pack");
        // Builds a package holding a single d-review-cli scenario entry.
        PriroTec.ProbeSuite.Orchestration.Fixtures.ProbeFixturePackBuilder.WritePackage(pack,
            [new("d-review-cli", [new("scenario", "scenarios/d-review-cli.json", "{}"u8.ToArray())])]);
        var store = new SqliteProbeFixtureStore(db);
        var ledger = new PriroTec.Conductor.Settings.SqliteStoreMigrationLedger(db);

        // The ledger makes a second seeding run with the same package report Skipped, and the
        // store then holds a latest version for d-review-cli.
        Assert.Equal(MigrationStatus.Migrated, ProbeFixtureSeeding.Run(store, ledger, pack).Status);
        Assert.Equal(MigrationStatus.Skipped, ProbeFixtureSeeding.Run(store, ledger, pack).Status);
        Assert.NotNull(store.Latest("d-review-cli"));
    }

    [Fact]
    public async Task Steps_import_of_a_missing_run_set_answers_404_with_its_code()
    {
        // The shared cookie container keeps the session set by the GET on the issued dashboard
        // link, so the later POST runs signed in.
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            var baseUri = new Uri(app.Urls.Single());
            using var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = baseUri };
            await http.GetAsync(app.Services.GetRequiredService<DashboardSessions>().IssueLinkUri(baseUri));
            // The path sits under the probe output root for a name never created, so the import
            // must answer 404 with the run-set-not-found code.
            var missing = app.Services.GetRequiredService<ProbeOutputRoot>().For("yok");

            var response = await http.PostAsJsonAsync("/conductor/probes/steps/import", new { runSetDir = missing });
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Contains("probe.step.run.set.not.found", await response.Content.ReadAsStringAsync());
        });
    }
}
