/*
 * Drives SandboxJobService end to end with in-memory fakes: a dictionary store, a runner that
 * writes a result file into the job folder, a key check with no problem and an expiry one day
 * ahead, and a token probe that reports valid. Start returns a queued record and WaitAsync waits
 * for it to finish. The outcome is then read from both the returned record and the stored row. The
 * runner asserts that script.ts is in the job dir it receives, which shows the input was copied
 * before the run.
 */
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Sandbox;

namespace PriroTec.Conductor.Tests.Sandbox;

// sandbox isi: kopyalanan girdi kosturulur, sonuc dosyasi ve cikis koduyla siniflanir, kayit saklanir
public sealed class SandboxJobServiceTests : TempDirTest
{
    sealed class MemoryStore : ISandboxJobStore
    {
        /// <summary>
        /// Insert and Update both overwrite by Id, so the last write wins.
        /// </summary>
        public readonly Dictionary<string, SandboxJobRecord> Rows = [];
        public void Insert(SandboxJobRecord record) => Rows[record.Id] = record;
        public void Update(SandboxJobRecord record) => Rows[record.Id] = record;
        public SandboxJobRecord? Get(string id) => Rows.GetValueOrDefault(id);
        /// <summary>
        /// Open means not terminal. ListInterruptedStarted returns nothing and Prune removes
        /// nothing.
        /// </summary>
        public IReadOnlyList<SandboxJobRecord> ListOpenByKey(string keyId) => [.. Rows.Values.Where(r => r.Caller.KeyId == keyId && !r.IsTerminal)];
        public IReadOnlyList<SandboxJobRecord> ListInterruptedStarted() => [];
        public int Prune(DateTimeOffset cutoff) => 0;
    }

    // Kit kosucusu yerine: girdiyi gorur, sonuc dosyasini yazar
    sealed class Runner(int exitCode, string? result) : ISandboxRunner
    {
        /// <summary>
        /// Completes synchronously and ignores cancellation. With a null result no result file is
        /// written.
        /// </summary>
        public Task<SandboxRun> RunAsync(SandboxRunSpec spec, CancellationToken cancellationToken)
        {
            Assert.True(File.Exists(Path.Combine(spec.JobDir, "script.ts")));
            if (result is not null)
                File.WriteAllText(Path.Combine(spec.JobDir, SandboxJobResultReader.ResultFile), result);
            // The image tag kit:1 returned here is expected back as the finished record's Image.
            return Task.FromResult(new SandboxRun(new ProcessResult(exitCode, "out", ""), "kit:1", null));
        }

        public Task<SandboxCleanup> CleanupAsync(SandboxRunSpec spec) => Task.FromResult(new SandboxCleanup(true, "-"));
    }

    sealed class Keys : ISandboxKeyStatus
    {
        public SandboxKeyState Check(SandboxCaller caller) => new(null, DateTimeOffset.UtcNow.AddDays(1));
    }

    sealed class Tokens : ISandboxTokenProbe
    {
        public Task<SandboxTokenState> ProbeAsync(string token, CancellationToken cancellationToken) => Task.FromResult(SandboxTokenState.Valid);
    }

    [Fact]
    public async Task Job_runs_its_copied_input_and_succeeds_on_a_green_result()
    {
        var source = Directory.CreateDirectory(Path.Combine(dir, "work", "read-phase")).FullName;
        File.WriteAllText(Path.Combine(source, "env.json"), "{}");
        File.WriteAllText(Path.Combine(source, "script.ts"), "export {}");
        var store = new MemoryStore();
        // Exit code 0 plus a result with both succeeded and final_succeeded true is the
        // combination this test expects to classify as Succeeded.
        var service = new SandboxJobService(store, new Runner(0, """{"succeeded":true,"final_succeeded":true}"""), new Keys(), new Tokens(),
            Options.Create(new ConductorOptions()), Path.Combine(dir, "data"), () => "http://gateway.test/api/");

        var queued = service.Start(new SandboxJobRequest(new SandboxCaller(SandboxCallerKind.WorkFolder, "proj", "1", "key-1"), "ts_pat_v1_x", source));
        // The 30-second bound makes a stuck job fail the test instead of hanging it.
        var done = await service.WaitAsync(queued.Id, TimeSpan.FromSeconds(30));

        Assert.Equal((SandboxJobStatus.Done, SandboxJobOutcome.Succeeded, 0, "kit:1"), (done.Status, done.Outcome, done.ExitCode, done.Image));
        Assert.True(done.Summary!.FinalSucceeded);
        Assert.Equal(SandboxJobStatus.Done, store.Rows[queued.Id].Status);
        // The source work folder is gone after the run, so the service removed it once its input
        // was copied.
        Assert.False(Directory.Exists(source));
    }
}
