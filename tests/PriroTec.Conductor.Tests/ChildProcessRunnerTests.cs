/*
 * Runs real bash commands through ChildProcessRunner, so it needs a host with bash and, for the
 * cancellation check, a Linux /proc. One test checks the captured streams, the exit code, and that
 * the line callback sees stdout only. The other starts a background grandchild, cancels the run,
 * and checks through /proc that the grandchild no longer runs.
 */
using PriroTec.ChildProcess;

namespace PriroTec.Conductor.Tests;

public class ChildProcessRunnerTests
{
    [Fact]
    public async Task RunAsync_returns_stdout_stderr_and_exit_code()
    {
        var lines = new List<string>();
        var result = await new ChildProcessRunner().RunAsync(
            "bash", ["-c", "echo bir; echo iki >&2; exit 3"], onStdoutLine: lines.Add);

        Assert.Equal(3, result.ExitCode);
        Assert.Equal("bir", result.Stdout.Trim());
        Assert.Equal("iki", result.Stderr.Trim());
        Assert.Equal(["bir"], lines);
    }

    [Fact]
    public async Task Cancelling_kills_the_child_tree()
    {
        var pidFile = Path.Combine(Path.GetTempPath(), $"cp-{Guid.NewGuid():N}.pid");
        using var cts = new CancellationTokenSource();
        var run = new ChildProcessRunner().RunAsync(
            "bash", ["-c", $"sleep 60 & echo $! > {pidFile}; wait"], cancellationToken: cts.Token);
        // The pid file can exist before the pid is written into it, so the loop also waits for
        // non-empty content.
        while (!File.Exists(pidFile) || new FileInfo(pidFile).Length == 0)
        {
            await Task.Delay(50);
        }
        var grandchild = int.Parse(File.ReadAllText(pidFile).Trim());
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        await Task.Delay(200);
        Assert.True(IsGone(grandchild));
        File.Delete(pidFile);
    }

    // Oksuz kalan torun init'e gecer; zombi (Z) de olmus sayilir.
    private static bool IsGone(int pid)
    {
        var stat = $"/proc/{pid}/stat";
        // Field index 2 of /proc/<pid>/stat is the state letter; splitting on spaces works here
        // because the command name, sleep, has none.
        return !File.Exists(stat) || File.ReadAllText(stat).Split(' ')[2] == "Z";
    }
}
