/*
 * Runs one review case through the claude CLI in three calls. PrepareAsync clears the case's
 * worktree directory, adds a detached worktree at the pinned commit and stages the case diff.
 * RunCaseAsync launches the CLI there and writes the run files, and ReleaseAsync removes the
 * worktree. Git and the CLI both run through the injected IProcessRunner. A setup failure comes
 * back as a workspace carrying block text, and that text travels into the run result as its
 * instrument block.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// claude CLI ile review vakasi: pinli tabandan ayrik worktree acilir, vaka diff'i uygulanip sahnelenir
/// (apply merdiveni: plain -> ignore-whitespace), model salt-okunur yuzeyle diff'i kendisi toplar.
/// Kayit: run.json, stdout.jsonl, stderr.txt, command.txt.
/// </summary>
public sealed class ClaudeLocalReviewSuite(IProcessRunner processRunner) : IReviewCliProbeSuite
{
    public const int RecordVersion = 1;

    public async Task<string?> ResolveBaselineShaAsync(ReviewCliProbeOptions options, string baselineRef, CancellationToken ct = default)
    {
        // Unlike ProbeFixtureGit.ResolveCommit, a failing or empty rev-parse gives null instead of
        // throwing; ^{commit} makes tags resolve to their commit.
        var r = await GitAsync(options, options.RepoRoot, ["rev-parse", "--verify", baselineRef + "^{commit}"], ct);
        return r.ExitCode == 0 && !string.IsNullOrWhiteSpace(r.Stdout) ? r.Stdout.Trim() : null;
    }

    public async Task<ReviewCliWorkspace> PrepareAsync(ReviewCliScenario scenario, ReviewCase reviewCase, string diffPath,
        string pinnedSha, ReviewCliProbeOptions options, CancellationToken ct = default)
    {
        var dir = options.WorktreeDirFor(reviewCase);
        // git worktree add refuses a target directory that already holds content, so anything left
        // at this path is cleared first.
        await ReleaseAsync(new ReviewCliWorkspace(dir, pinnedSha), options, ct);
        // --detach checks out the pinned commit without creating a branch, so preparing the same
        // case again has no branch name to clash with.
        var add = await GitAsync(options, options.RepoRoot, ["worktree", "add", "--detach", dir, pinnedSha], ct);
        if (add.ExitCode != 0) return new ReviewCliWorkspace(dir, pinnedSha, $"git worktree add dustu (exit {add.ExitCode}): {add.Stderr.Trim()}");
        string? mode = null;
        // Attempts run in order and stop at the first success; for example, a diff whose context
        // differs only in spacing fails plain and applies as ignore-whitespace. --index also
        // stages the change, and a failed git apply leaves files untouched, so the second attempt
        // starts from the clean base.
        foreach (var (name, args) in new[] { ("plain", new[] { "apply", "--index" }), ("ignore-whitespace", new[] { "apply", "--index", "--ignore-whitespace" }) })
        {
            if ((await GitAsync(options, dir, [.. args, diffPath], ct)).ExitCode == 0) { mode = name; break; }
        }
        return mode is null
            ? new ReviewCliWorkspace(dir, pinnedSha, $"vaka diff'i tabana uygulanamadi: {diffPath}")
            : new ReviewCliWorkspace(dir, pinnedSha, ApplyMode: mode);
    }

    public async Task<ReviewCliRunResult> RunCaseAsync(string modelKey, ReviewCliScenario scenario, ReviewCase reviewCase, string task,
        ReviewCliWorkspace workspace, ReviewCliProbeOptions options, CancellationToken ct = default)
    {
        var runDir = options.RunDirFor(reviewCase);
        Directory.CreateDirectory(runDir);
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(options.BaseUrl)) env["ANTHROPIC_BASE_URL"] = options.BaseUrl;
        if (!string.IsNullOrWhiteSpace(options.AuthToken)) env["ANTHROPIC_AUTH_TOKEN"] = options.AuthToken;
        // The frontier arm gets neither cap. With the null model passed below it also gets no
        // --model flag, so the CLI's own default model is used.
        if (!options.Frontier && options.DeclaredContextTokens is { } declared) env["CLAUDE_CODE_MAX_CONTEXT_TOKENS"] = declared.ToString();
        if (!options.Frontier && options.MaxOutputTokens is { } max) env["CLAUDE_CODE_MAX_OUTPUT_TOKENS"] = max.ToString();
        // The task travels as StandardInput rather than as an argument, so command.txt and the
        // recorded command line leave it out.
        var command = ClaudeCliCommand.BuildPrint(options.Launcher, task, options.Frontier ? null : modelKey, scenario.ToolSurface,
            workspace.WorktreeDir, childEnvironment: env);
        // Written before launch, so the command is on disk even if the run hangs or throws.
        File.WriteAllText(Path.Combine(runDir, "command.txt"), command.CommandLine + Environment.NewLine);

        var scanner = new ToolProtocolScanner();
        var loop = new RepeatedToolCallDetector(options.LoopCutThreshold);
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // This one token stops the process for three reasons: the caller's token, the timeout, or
        // a loop trip in the stdout callback. The catch below separates them.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(options.Timeout);
        var started = DateTime.UtcNow;
        var sw = Stopwatch.StartNew();
        var (timedOut, exitCode) = (false, -1);
        ProcessResult? result = null;
        try
        {
            result = await processRunner.RunPrintAsync(command, line =>
            {
                stdout.AppendLine(line);
                scanner.Append(Encoding.UTF8.GetBytes(line));
                loop.Append(line);
                // Tripping the detector cancels the CLI mid-stream; the IsCancellationRequested
                // check keeps later lines from cancelling again.
                if (loop.Tripped && !cts.IsCancellationRequested) cts.Cancel();
            }, line => stderr.AppendLine(line), cts.Token);
            exitCode = result.ExitCode;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Caller cancellations are not caught and propagate. Of the rest, a tripped detector
            // means a loop cut (TimedOut false, LoopCut true), and anything else is recorded as a
            // timeout (TimedOut true); exitCode stays -1 in both cases.
            timedOut = !loop.Tripped;
        }
        sw.Stop();

        // Parsing uses whatever stdout was collected, so a cut or timed-out run still yields tool,
        // usage and terminal-outcome data from its partial stream.
        var text = stdout.ToString();
        var terminal = ClaudeLocalCliSuite.ParseTerminalOutcome(text);
        var run = new ReviewCliRunResult(reviewCase.Name, modelKey, options.Arm, exitCode, timedOut, sw.Elapsed,
            scanner.SawToolUse, scanner.IsMalformed, runDir, workspace.WorktreeDir, workspace.BaselineSha, workspace.ApplyMode ?? "",
            command.CommandLine, text, stderr.ToString(), scenario.ToolSurface, ClaudeLocalCliSuite.ParseAmbientSurface(text),
            loop.Tripped, loop.RepeatCount, loop.ToolName, ClaudeLocalCliSuite.ParseApiRetries(text), workspace.SetupBlock,
            terminal.ErrorReason, terminal.Clean,
            CliUsageProfile.From(CliUsageProfile.ParsePoints(text), options.BackendContextTokens, options.DeclaredContextTokens),
            CliProcessDrain.From(result));

        File.WriteAllText(Path.Combine(runDir, "stdout.jsonl"), text);
        File.WriteAllText(Path.Combine(runDir, "stderr.txt"), run.Stderr);
        // run.json omits stdout, stderr and the task. durationSeconds is rounded to two decimals,
        // so 83.4567 s is written as 83.46.
        File.WriteAllText(Path.Combine(runDir, "run.json"), JsonSerializer.Serialize(new
        {
            recordVersion = RecordVersion,
            caseName = run.CaseName,
            model = run.ModelKey,
            arm = run.Arm,
            startedUtc = started,
            durationSeconds = Math.Round(run.Duration.TotalSeconds, 2),
            exitCode = run.ExitCode,
            timedOut = run.TimedOut,
            malformed = run.Malformed,
            loopCut = run.LoopCut,
            terminalError = run.TerminalError,
            cleanExit = run.CleanExit,
            instrumentBlock = run.InstrumentBlock,
            baselineSha = run.BaselineSha,
            applyMode = run.ApplyMode,
            usage = run.Usage,
            processDrain = CliDrainRecord.Project(run.ProcessDrain),
            commandLine = run.CommandLine,
        }, new JsonSerializerOptions { WriteIndented = true }));
        return run;
    }

    public async Task ReleaseAsync(ReviewCliWorkspace workspace, ReviewCliProbeOptions options, CancellationToken ct = default)
    {
        // The reap gets CancellationToken.None, so it still runs when the caller's token is
        // already cancelled.
        await WslCaseResidueReaper.ReapAsync(processRunner, options.Launcher, workspace.WorktreeDir, CancellationToken.None);
        // Exit codes are not checked here: removal fails when no worktree is registered at the
        // path, and prune then drops records whose directories are gone.
        await GitAsync(options, options.RepoRoot, ["worktree", "remove", "--force", workspace.WorktreeDir], ct);
        await GitAsync(options, options.RepoRoot, ["worktree", "prune"], ct);
        // This is a last sweep for a directory git left behind. I/O and permission errors are
        // swallowed, so release does not throw on them.
        try { if (Directory.Exists(workspace.WorktreeDir)) Directory.Delete(workspace.WorktreeDir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private Task<ProcessResult> GitAsync(ReviewCliProbeOptions options, string workingDir, IReadOnlyList<string> args, CancellationToken ct) =>
        processRunner.RunAsync(options.GitPath, args, workingDir, cancellationToken: ct);
}
