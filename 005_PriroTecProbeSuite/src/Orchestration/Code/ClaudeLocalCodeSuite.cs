/*
 * Runs one code task through an agent CLI inside a throwaway git worktree and records the outcome.
 * PrepareAsync first releases any leftover worktree at the same path. It then adds a detached
 * worktree at the baseline ref, optionally narrows it with a cone sparse-checkout, deletes the
 * paths the scenario must hide, reads HEAD and proves that the baseline builds. Any of these steps
 * can fail, and a failure returns a workspace carrying a block reason instead of throwing.
 * RunTaskAsync skips unready workspaces, launches the CLI under a timeout that a loop detector can
 * also cut, and writes the record files. ReleaseAsync tears the worktree down.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Claude CLI instrument for code tasks: one task per sweep, agentic via
/// <c>ClaudeCliCommand.BuildPrint</c> with the FIXED tool surface, answer stream through
/// <c>ToolProtocolScanner</c>, record with its context declaration.
///
/// Protocol:
/// <list type="number">
///   <item><description>Ensure a detached baseline worktree at the options' <c>BaselineRef</c>, one per task and repeat, created by the CONTROLLER before the agent ever sees the path.</description></item>
///   <item><description>Spawn <c>claude --print</c> in that directory with the scenario's fixed tool list.</description></item>
///   <item><description>Wall-clock time the process; drain stdout while timing.</description></item>
///   <item><description>Write <c>run.json</c>, <c>stdout.jsonl</c> and <c>stderr.txt</c> into the run directory.</description></item>
/// </list>
/// Workspace lifecycle is separated from task execution:
/// <see cref="PrepareAsync"/> provisions and PROVES a ready baseline once per task and repeat,
/// <see cref="RunTaskAsync"/> runs inside that ready workspace, and <see cref="ReleaseAsync"/>
/// disposes it — deterministic cleanup even when the model wanders.</summary>
public sealed class ClaudeLocalCodeSuite : ICodeProbeSuite
{
  /// <summary>
  /// Every git, build and CLI process started by this class goes through this runner, including the
  /// residue reaper call.
  /// </summary>
  private readonly IProcessRunner _processRunner;

  /// <summary>run.json biciminin surumu. Bicim degisirse (yeni alan, yeniden adlandirma)
  /// versiyon artar.</summary>
  public const int RecordVersion = 4;

  public ClaudeLocalCodeSuite(IProcessRunner processRunner) => _processRunner = processRunner;

  /// <summary>
  /// Returns the trimmed stdout of git rev-parse run in the repo root. It returns null when git
  /// exits nonzero or prints only whitespace, and it creates no worktree.
  /// </summary>
  public async Task<string?> ResolveBaselineShaAsync(CodeProbeOptions options, CancellationToken ct = default)
  {
    var result = await GitAsync(options.RepoRoot, ["rev-parse", options.BaselineRef], ct);
    return result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.Stdout) ? result.Stdout.Trim() : null;
  }

  public async Task<CodeWorkspace> PrepareAsync(CodeTaskScenario scenario, CodeTask task,
    CodeProbeOptions options, int repeat = 1, CancellationToken ct = default)
  {
    var worktree = options.WorktreeDirFor(task, repeat);

    // Taze bir worktree: onceki run'dan kalanlar birikmesin.
    await ReleaseAsync(new CodeWorkspace(worktree, "", null), options, ct);
    // Detached, so no branch is checked out in the worktree. A nonzero exit blocks the workspace
    // with git's trimmed stderr in the reason.
    var addResult = await GitAsync(options.RepoRoot, ["worktree", "add", "--detach", worktree, options.BaselineRef], ct);
    if (addResult.ExitCode != 0)
      return Blocked(worktree, $"git worktree add dustu (exit {addResult.ExitCode}): {Trim(addResult.Stderr)}");

    var materialized = scenario.MaterializedPaths;
    // An empty MaterializedPaths list leaves the full tree checked out. Otherwise cone mode is
    // initialised before set, so git treats the listed paths as directories.
    if (materialized.Count > 0)
    {
      var setResult = await GitAsync(worktree, ["sparse-checkout", "init", "--cone"], ct);
      if (setResult.ExitCode != 0)
        return Blocked(worktree, $"sparse-checkout init dustu (exit {setResult.ExitCode}): {Trim(setResult.Stderr)}");
      // Builds the arguments as sparse-checkout set followed by each path, so ["src/A", "tests"]
      // becomes git sparse-checkout set src/A tests.
      var coneResult = await GitAsync(worktree,
        new[] { "sparse-checkout", "set" }.Concat(materialized).ToArray(), ct);
      if (coneResult.ExitCode != 0)
        return Blocked(worktree, $"sparse-checkout set dustu (exit {coneResult.ExitCode}): {Trim(coneResult.Stderr)}");
    }

    var pruned = new List<string>();
    foreach (var mustNotBeVisible in scenario.MustNotBeVisible)
    {
      // Scenario paths use forward slashes and are converted to the host separator before being
      // joined under the worktree.
      var candidate = Path.Combine(worktree, mustNotBeVisible.Replace('/', Path.DirectorySeparatorChar));
      try
      {
        // A path that does not exist is neither deleted nor added to pruned, so the recorded
        // pruned list holds only paths that were actually present.
        if (Directory.Exists(candidate))
        {
          Directory.Delete(candidate, recursive: true);
          pruned.Add(mustNotBeVisible);
        }
        else if (File.Exists(candidate))
        {
          File.Delete(candidate);
          pruned.Add(mustNotBeVisible);
        }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        return Blocked(worktree, $"gizli yol budanamadi '{mustNotBeVisible}': {ex.Message}");
      }
      // Existence is checked again after deletion. A path that survives blocks the workspace
      // instead of reaching the model.
      if (Directory.Exists(candidate) || File.Exists(candidate))
        return Blocked(worktree, $"gizli yol '{mustNotBeVisible}' calisma alaninda HALA MEVCUT -- kriter modele sizardi (karar K3)");
    }

    // HEAD is read inside the worktree, so the recorded SHA is the commit actually checked out
    // rather than a fresh resolution of BaselineRef.
    var shaResult = await GitAsync(worktree, ["rev-parse", "HEAD"], ct);
    if (shaResult.ExitCode != 0 || string.IsNullOrWhiteSpace(shaResult.Stdout))
      return Blocked(worktree, $"taban SHA okunamadi (exit {shaResult.ExitCode}): {Trim(shaResult.Stderr)}");
    var baselineSha = shaResult.Stdout.Trim();

    // Checked after sparse-checkout and pruning, because either step can remove the build project
    // from the tree.
    if (!File.Exists(Path.Combine(worktree, options.BuildProject.Replace('/', Path.DirectorySeparatorChar))))
      return Blocked(
        worktree,
        $"derleme hedefi calisma alaninda yok: {options.BuildProject} -- run cone veya budama derleme kapanisini kesmis olabilir (senaryo buildClosure)");

    // Enstrument kalibrasyonu: taban agac BU MAKINADA derlenebilmeli — derlenmiyorsa hatanin
    // sorumlusu modele degil enstrumanindir (karar K2).
    (ProcessResult? baselineBuild, string? baselineFailure) =
      await RunAsync(options.DotnetPath, ["build", options.BuildProject, "--nologo"],
        worktree, options.LayerTimeout, ct);
    // Failure is set only when the build exceeds LayerTimeout. Cancellation of ct is rethrown from
    // RunAsync rather than reported here.
    if (baselineFailure != null)
      return Blocked(worktree, $"taban derlemesi bitmedi: {baselineFailure}");
    // baselineBuild is non-null here because RunAsync returns a result exactly when Failure is
    // null. Stdout and stderr are joined before Tail cuts them.
    if (baselineBuild.ExitCode != 0)
      return Blocked(
        worktree,
        $"TABAN agac derlenmiyor (exit {baselineBuild.ExitCode}) -- model cagrilmadi; " +
        $"hata enstrumanindir, adaya yazilmaz. {Tail(baselineBuild.Stdout + baselineBuild.Stderr)}");

    // Only this path returns a workspace with a null SetupBlock and a real baseline SHA.
    return new CodeWorkspace(worktree, baselineSha, SetupBlock: null, pruned);
  }

  public async Task<CodeProbeRunResult> RunTaskAsync(string modelKey, CodeTaskScenario scenario,
    CodeTask task, CodeWorkspace workspace, CodeProbeOptions options, int repeat = 1, CancellationToken ct = default)
  {
    // An empty model key is a caller error and throws. An unready workspace instead yields a
    // NotRun result without launching the CLI or creating the run directory.
    if (string.IsNullOrWhiteSpace(modelKey)) throw new ArgumentException("model anahtari bos", nameof(modelKey));
    if (!workspace.Ready)
      return CodeProbeRunResult.NotRun(modelKey, task, repeat, options, workspace);

    var toolSurface = scenario.RequireToolSurface();
    var runDir = options.RunDirFor(task, repeat);
    Directory.CreateDirectory(runDir);

    // Only options that are set become environment variables. Unset ones are left out rather than
    // sent as empty strings.
    var environment = new Dictionary<string, string>(StringComparer.Ordinal);
    if (!string.IsNullOrWhiteSpace(options.BaseUrl)) environment["ANTHROPIC_BASE_URL"] = options.BaseUrl!;
    if (!string.IsNullOrWhiteSpace(options.AuthToken)) environment["ANTHROPIC_AUTH_TOKEN"] = options.AuthToken!;
    if (options.DeclaredContextTokens is { } declared)
      environment["CLAUDE_CODE_MAX_CONTEXT_TOKENS"] = declared.ToString();
    if (options.MaxOutputTokens is { } maxOut)
      environment["CLAUDE_CODE_MAX_OUTPUT_TOKENS"] = maxOut.ToString();

    var command = ClaudeCliCommand.BuildPrint(
        options.Launcher,
        task.TaskText,
        modelKey,
        toolSurface,
        workspace.WorktreeDir,
        false,
        null,
        environment);

    // command.txt is written before launch, so it exists even when the run itself throws.
    File.WriteAllText(
        Path.Combine(runDir, "command.txt"),
        command.CommandLine + Environment.NewLine);

    var scanner = new ToolProtocolScanner();
    var loopDetector = new RepeatedToolCallDetector(options.LoopCutThreshold);
    var stdout = new StringBuilder();
    var stderr = new StringBuilder();
    // Linked to ct, so caller cancellation, the Timeout and the loop detector all stop the same
    // process.
    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeoutCts.CancelAfter(options.Timeout);

    var startedUtc = DateTime.UtcNow;
    var sw = Stopwatch.StartNew();
    var timedOut = false;
    var exitCode = -1;
    ProcessResult? drainResult = null;
    try
    {
      var result = await ClaudePrintCommandRunner.RunPrintAsync(
        _processRunner,
        command,
        line =>
        {
          // Each stdout line is kept raw, fed to the scanner as UTF-8 bytes and passed to the loop
          // detector. The scanner therefore sees the stream without line breaks.
          stdout.AppendLine(line);
          scanner.Append(Encoding.UTF8.GetBytes(line));
          loopDetector.Append(line);
          // The IsCancellationRequested check keeps later lines from cancelling again once the
          // detector has tripped.
          if (loopDetector.Tripped && !timeoutCts.IsCancellationRequested)
            timeoutCts.Cancel();
        },
        line => stderr.AppendLine(line),
        timeoutCts.Token);
      // When the run is cancelled internally these stay at -1 and null, and the record shows that.
      exitCode = result.ExitCode;
      drainResult = result;
    }
    // Yalniz ic iptal (zaman asimi ya da dongu kesici) bastirilir; `ct` iptal edildiyse
    // OperationCanceledException aynen yukari cikar.
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      // Dongu kesiciden gelen iptal zaman asimi DEGILDIR; zaman asimi bayragi yalnizca gercek olandir.
      timedOut = !loopDetector.Tripped;
    }
    // The elapsed time covers cancelled runs too, up to the moment the cancellation was caught.
    sw.Stop();

    var rawOutput = stdout.ToString();
    // Terminal outcome, ambient surface and API retries are all parsed from the collected stdout
    // after the process ends, so a cut run is parsed from whatever lines arrived.
    var terminal = ClaudeLocalCliSuite.ParseTerminalOutcome(rawOutput);
    var run = new CodeProbeRunResult(
        task.Id,
        repeat,
        options.Arm,
        modelKey,
        exitCode,
        timedOut,
        sw.Elapsed,
        scanner.SawToolUse,
        scanner.IsMalformed,
        runDir,
        workspace.WorktreeDir,
        workspace.BaselineSha,
        command.CommandLine,
        rawOutput,
        stderr.ToString(),
        toolSurface,
        ClaudeLocalCliSuite.ParseAmbientSurface(rawOutput),
        loopDetector.Tripped,
        loopDetector.RepeatCount,
        loopDetector.ToolName,
        ClaudeLocalCliSuite.ParseApiRetries(rawOutput),
        SetupBlock: null,
        TerminalError: terminal.ErrorReason,
        CleanExit: terminal.Clean,
        ProcessDrain: CliProcessDrain.From(drainResult));

    // The record is also written for timed-out and loop-cut runs, because their cancellation is
    // caught above. Only caller cancellation skips it.
    WriteRecord(runDir, run, scenario, task, options, startedUtc, workspace);
    return run;
  }

  /// <summary>
  /// PrepareAsync also calls this with a workspace that may not exist yet, so nothing here fails on
  /// a missing path: git results are ignored and delete errors are swallowed.
  /// </summary>
  public async Task ReleaseAsync(CodeWorkspace workspace, CodeProbeOptions options, CancellationToken ct = default)
  {
    // Given CancellationToken.None, so residue reaping still runs after ct is cancelled, while the
    // git calls below honour ct.
    await WslCaseResidueReaper.ReapAsync(_processRunner, options.Launcher, workspace.WorktreeDir, CancellationToken.None);

    // Remove comes before prune, so prune can clear worktree metadata whose directory is already
    // gone.
    await GitAsync(options.RepoRoot, ["worktree", "remove", "--force", workspace.WorktreeDir], ct);
    await GitAsync(options.RepoRoot, ["worktree", "prune"], ct);

    // A directory left behind after git removal is deleted directly. IO and access errors are
    // swallowed, so release never fails on them.
    if (!Directory.Exists(workspace.WorktreeDir)) return;
    try
    {
      Directory.Delete(workspace.WorktreeDir, recursive: true);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
    }
  }

  /// <summary>
  /// The worktree path is kept so ReleaseAsync can still clean it up. The SHA is empty, and the
  /// reason becomes SetupBlock, which marks the workspace blocked.
  /// </summary>
  private static CodeWorkspace Blocked(string worktree, string reason) => new(worktree, BaselineSha: "", reason);

  /// <summary>
  /// Runs git with no timeout of its own, so only ct can stop it.
  /// </summary>
  private async Task<ProcessResult> GitAsync(
      string workingDir,
      IReadOnlyList<string> args,
      CancellationToken ct) =>
      await _processRunner.RunAsync("git", args, workingDir, null, null, null, ct);

  /// <summary>
  /// Returns either a result or a failure message, never both. A 300-second internal timeout is
  /// formatted as 300 in the message, while cancellation of ct propagates as an exception.
  /// </summary>
  private async Task<(ProcessResult? Result, string? Failure)> RunAsync(
      string fileName,
      IReadOnlyList<string> args,
      string workingDir,
      TimeSpan timeout,
      CancellationToken ct)
  {
    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeoutCts.CancelAfter(timeout);
    try
    {
      var result = await _processRunner.RunAsync(
          fileName, args, workingDir, null, null, null, timeoutCts.Token);
      return (result, null);
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      return (null, $"'{fileName} {string.Join(' ', args)}' {timeout.TotalSeconds:0} sn icinde bitmedi");
    }
  }

  /// <summary>
  /// One shared serializer setting for every record, with indentation so run.json stays readable.
  /// </summary>
  private static readonly JsonSerializerOptions RecordJson = new() { WriteIndented = true };

  private static void WriteRecord(
      string runDir,
      CodeProbeRunResult run,
      CodeTaskScenario scenario,
      CodeTask task,
      CodeProbeOptions options,
      DateTime startedUtc,
      CodeWorkspace workspace)
  {
    // stdout.jsonl holds the stream exactly as captured line by line, not reparsed or filtered.
    File.WriteAllText(Path.Combine(runDir, "stdout.jsonl"), run.Stdout);
    File.WriteAllText(Path.Combine(runDir, "stderr.txt"), run.Stderr);
    // The anonymous object's property names become the JSON keys verbatim, so their mixed
    // snake_case and camelCase spelling is the file format itself.
    var run_json = JsonSerializer.Serialize(
        new
        {
          record_version = RecordVersion,
          arm = run.Arm,
          scenario_id = scenario.ScenarioId,
          axis = scenario.Axis,
          corpusId = scenario.CorpusId,
          taskId = task.Id,
          task_scale = task.Scale,
          repeat = run.Repeat,
          model = run.ModelKey,
          base_url = options.BaseUrl,
          tool_surface = run.ToolSurface,
          startedUtc = startedUtc,
          durationSeconds = Math.Round(run.Duration.TotalSeconds, 2),
          exit_code = run.ExitCode,
          timed_out = run.TimedOut,
          timeout_seconds = options.Timeout.TotalSeconds,
          saw_tool_use = run.SawToolUse,
          malformed = run.Malformed,
          loop_cut = run.LoopCut,
          loop_repeat_count = run.LoopRepeatCount,
          loop_tool = run.LoopTool,
          loop_threshold = options.LoopCutThreshold,
          gradable = run.Gradable,
          setup_block = run.SetupBlock,
          terminal_error = run.TerminalError,
          clean_exit = run.CleanExit,
          instrument_block = run.InstrumentBlock,
          workspace = new
          {
            path = run.WorktreeDir,
            baseline_sha = run.BaselineSha,
            baseline_ref = options.BaselineRef,
            fixture_version = options.Fixture?.VersionId,
            fixture_ref = options.Fixture is null ? null : scenario.BaselineRef,
            materialized_paths = scenario.MaterializedPaths,
            cone = scenario.RunCone,
            pruned_paths = workspace.PrunedPaths ?? Array.Empty<string>(),
            worktree_id_length = options.WorktreeIdLength
          },
          api_retries = run.ApiRetries is null ? null : new
          {
            count = run.ApiRetries.Count,
            last_error_status = run.ApiRetries.LastErrorStatus,
            last_error = run.ApiRetries.LastError,
            total_delay_ms = run.ApiRetries.TotalDelayMs
          },
          ambient = CliAmbientRecord.Project(run.Ambient),
          version_warning = CliAmbientRecord.VersionWarning(run.Ambient),
          process_drain = CliDrainRecord.Project(run.ProcessDrain),
          command = run.CommandLine,
        },
        RecordJson);
    File.WriteAllText(Path.Combine(runDir, "run.json"), run_json);
  }

  /// <summary>
  /// Strips surrounding whitespace from git stderr before it is placed in a block reason.
  /// </summary>
  private static string Trim(string text) => text.Trim();

  /// <summary>Son 2000 karakter; daha uzunsa basina kirpildi isareti eklenir.</summary>
  private static string Tail(string output)
  {
    // For example, 2500 characters after TrimEnd keep characters 500 through 2499, placed after
    // the cut marker.
    var text = output.TrimEnd();
    return text.Length <= 2000 ? text : "...(kirpildi)... " + text[^2000..];
  }
}
