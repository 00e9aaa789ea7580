/*
 * Tests the build job store and the pure build helpers against a fixed clock value: retention
 * pruning, queue admission reasons, windowed statistics and duration growth. The Job helper
 * derives every timestamp from the queue time, so the waits and run lengths behind the expected
 * numbers can be traced by hand.
 */
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Tests.Builds;

/// <summary>Is deposu (saklama), kuyruk kabulu, istatistik ve sure egilimi.</summary>
public sealed class BuildStoreTests : TempDirTest
{
    private static readonly DateTimeOffset Now = new(2026, 1, 10, 12, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// StartedAt is one minute after queueing unless the job is still queued. FinishedAt comes a
    /// further runMinutes later, and an outcome exists only for done jobs; for example, runMinutes
    /// 20 gives a 60 000 ms wait and a 1 200 000 ms run.
    /// </summary>
    private static BuildJobRecord Job(string id, int task, DateTimeOffset queued, BuildJobStatus status = BuildJobStatus.Done,
        string lane = "A", int runMinutes = 10, BuildGateOutcome outcome = BuildGateOutcome.Passed, BuildMeasurementClass? cls = null,
        IReadOnlyList<BuildStepResult>? steps = null) =>
        new(id, new BuildRequest("p", "app", "s", "development", task, 1, BuildTreeKind.Verify, "/repo",
                Origin: new BuildRequestOrigin(BuildRequestOrigin.LaneRequest, Lane: lane)),
            status, "/tree", queued,
            StartedAt: status == BuildJobStatus.Queued ? null : queued.AddMinutes(1),
            FinishedAt: status == BuildJobStatus.Done ? queued.AddMinutes(1 + runMinutes) : null,
            Outcome: status == BuildJobStatus.Done ? outcome : null, Class: cls, Steps: steps);

    [Fact]
    public void Retention_deletes_old_phase_groups_but_keeps_recent_and_open_work()
    {
        var factory = Database(dir);
        var store = new SqliteBuildJobStore(factory, finished: null!);
        store.Insert(Job("old", 1, Now.AddDays(-100)));
        // This job is as old as "old" but still queued, so the prune must keep it and report it as
        // kept for open work.
        store.Insert(Job("open", 3, Now.AddDays(-100), BuildJobStatus.Queued));
        store.Insert(Job("recent", 2, Now.AddDays(-1)));

        // The cutoff is the retention window before the fixed clock; the expected report shows
        // that only the 100-day-old jobs fall before it.
        var report = store.Prune(Now - BuildRetention.Window);

        Assert.Equal((1, 1, 1), (report.Groups, report.Jobs, report.KeptForOpenWork));
        Assert.Null(store.Get("old"));
        Assert.NotNull(store.Get("open"));
        Assert.Equal(BuildJobStatus.Done, store.Get("recent")!.Status);
    }

    [Theory]
    [InlineData(1, "/t2", BuildQueueAdmission.SlotFull)]
    [InlineData(2, "/t1", BuildQueueAdmission.TreeBusy)]
    public async Task Queue_admission_says_why_a_job_waits(int slots, string secondTree, string reason)
    {
        var queue = new BuildQueue(slots);
        var hold = new TaskCompletionSource();
        var ran = new List<string>();

        // A null position means the first job started at once. Its body blocks on hold, so it
        // keeps its slot and its tree while the second job is enqueued.
        Assert.Null(queue.Enqueue("a", "/t1", async () => { await hold.Task; ran.Add("a"); }).Position);
        var waiting = queue.Enqueue("b", secondTree, () => { ran.Add("b"); return Task.CompletedTask; });
        // With one slot, a free tree does not help (SlotFull); with two slots, the shared tree /t1
        // is what blocks (TreeBusy).
        Assert.Equal((1, reason), (waiting.Position, waiting.WaitReason));

        hold.SetResult();
        await queue.DrainAsync(CancellationToken.None);
        Assert.Equal(["a", "b"], ran);
    }

    [Fact]
    public void Stats_count_outcomes_classes_and_lane_durations_in_the_window()
    {
        BuildJobRecord[] jobs =
        [
            Job("ok", 1, Now.AddHours(-3)),
            Job("red", 1, Now.AddHours(-2), runMinutes: 20, outcome: BuildGateOutcome.Red, cls: BuildMeasurementClass.Subject),
            Job("err", 2, Now.AddHours(-1), lane: "B", outcome: BuildGateOutcome.Error, cls: BuildMeasurementClass.Instrument),
            Job("before", 2, Now.AddDays(-3)),
        ];

        // A day range with hourly buckets gives 24 buckets. "before" is three days old and falls
        // outside the range, so the volume counts three jobs.
        var stats = BuildStats.Compute(new BuildStatsFilter(), BuildStatsRange.Day, BuildStatsBucketSize.Hour, null, Now, jobs);

        Assert.Equal(new BuildStatsVolume(3, 1, 1, 1, 0, 0, 0), stats.Summary.Volume);
        Assert.Equal(["instrument:1", "subject:1"], stats.FailureClasses.Select(c => $"{c.Key}:{c.Count}"));
        // Every job waits one minute and runs ten, except "red", which runs twenty. Lane A's
        // expected median of 600 000 ms from samples of 10 and 20 minutes means the lower sample
        // is taken.
        Assert.Equal(["A:2:600000", "B:1:600000"], stats.Lanes.Select(l => $"{l.Lane}:{l.Jobs}:{l.RunP50Ms}"));
        Assert.Equal(24, stats.Buckets.Count);
        Assert.Equal(60000, stats.Summary.WaitP90Ms);
    }

    [Fact]
    public void Duration_trend_flags_a_suite_that_grew_in_both_windows()
    {
        static BuildStepResult Test(long ms) => new("dotnet-test tests/T.csproj",
            new BuildGateRun("dotnet-test", "dotnet test", 1, "", ExitCode: 0), ms, "trx", new TestCounts(10, 10, 0, 0),
            Timings: new TestTimings([new TestClassDuration("T.Slow", ms / 2)]));
        var jobs = Enumerable.Range(1, 3).SelectMany(i => new[]
        {
            Job("p" + i, 1, Now.AddDays(-10).AddHours(i), steps: [Test(1000)]),
            Job("c" + i, 1, Now.AddDays(-2).AddHours(i), steps: [Test(1600)]),
        });

        // Three jobs ten days back record 1000 ms for the suite and three jobs two days back
        // record 1600 ms, so growth is (1600 - 1000) / 1000 = 0.6. T.Slow, half of each run, grows
        // from 500 to 800 ms.
        var group = Assert.Single(BuildDurationTrend.Compute(jobs, Now).Groups);

        Assert.True(group.Finding);
        Assert.Equal(0.6, group.Growth!.Value, 3);
        Assert.Equal(new BuildClassGrowth("T.Slow", 500, 800, 300), Assert.Single(group.GrowingClasses));
    }
}
