/*
 * Runs one trap of a probe scenario through the claude CLI in print mode and records what
 * happened. RunTrapAsync builds a fresh working tree from the trap's fixture and sets up the
 * command and child environment from the options. It then streams each stdout line into a buffer,
 * a tool-protocol scanner and a repeated-call detector, while a linked token ends the run on
 * timeout or on an early loop cut. Once the process ends, static parsers read retries, the
 * terminal result and the init event from the captured stream-json text, and WriteRecord saves
 * everything to run.json beside the raw output. The helper types shape the ambient and drain parts
 * of that record, and CliDrainRecord.Read reads the drain part back.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// Claude Code (<c>claude</c> CLI) artifact modu. Her tuzak print modunda
/// calisir; surecin stream-json ciktisi orkestrasyon ve sohbet dokumu olarak
/// notlanir (<see cref="ToolProtocolScanner"/> ile arac cagrisi taramasi).
/// </summary>
public sealed class ClaudeLocalCliSuite : ICliProbeSuite
{
    /// <summary>
    /// Process launcher supplied by the caller; RunTrapAsync uses it both for the CLI run and for
    /// the residue reaper afterwards.
    /// </summary>
    private readonly IProcessRunner _processRunner;

    /// <summary>run.json semasi surumu.</summary>
    public const int RecordVersion = 5;

    /// <summary>
    /// No null check is made here, so a null runner only fails later, inside RunTrapAsync.
    /// </summary>
    public ClaudeLocalCliSuite(IProcessRunner processRunner)
    {
        _processRunner = processRunner;
    }

    /// <summary>
    /// Preconditions are a non-blank model key and a non-empty tool surface; both are checked
    /// before any directory is created. If the caller's token is cancelled, the cancellation
    /// exception propagates, so no record is written and no reaping happens.
    /// </summary>
    public async Task<CliProbeRunResult> RunTrapAsync(
        string modelKey,
        CliTrapScenario scenario,
        CliTrap trap,
        CliProbeOptions options,
        int repeat = 1,
        CancellationToken ct = default)
    {
        // A blank key is rejected even on the frontier path, where the key is later kept out of
        // the command but still stored in the result.
        if (string.IsNullOrWhiteSpace(modelKey)) { throw new ArgumentException("model anahtari bos", nameof(modelKey)); }

        // Kurate yuzey ZORUNLU.
        if (scenario.ToolSurface.Count == 0)
        {
            // Throwing here stops an empty tool list from reaching the command, where the model
            // would otherwise be offered the full built-in schema set.
            throw new InvalidOperationException(
                "Arac yuzeyi BOS. Kurate yuzey zorunlu -- yuzey verilmeden kosum, modele 27 yerlesik semanin tamamini reklam eder (T#857 / T#855 F7).");
        }

        // Output and work trees are kept apart but share the same leaf name; for trap id t3 on
        // repeat 2 both end in "t3-r2" under the run id.
        var runDir = Path.Combine(options.OutDir, options.RunId, $"{trap.Id}-r{repeat}");
        var workDir = Path.Combine(options.WorkRoot, options.RunId, $"{trap.Id}-r{repeat}");
        // The fixture sits inside the work tree, so deleting the work tree also removes the
        // previous fixture.
        var fixtureDir = Path.Combine(workDir, scenario.FixtureDir);
        // The output directory is not cleared, so a repeated run id and repeat number overwrite
        // the same files in place.
        Directory.CreateDirectory(runDir);

        // This must run before the command is built and started, so the CLI only ever sees the
        // trap's freshly written files.
        ResetFixture(workDir, fixtureDir, trap);

        // Holds only the variables set below; the type that runs the command merges them into the
        // child process.
        var childEnvironment = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            // Sending requests to a custom endpoint lets the local observer queried after the run
            // see the traffic.
            childEnvironment["ANTHROPIC_BASE_URL"] = options.BaseUrl!;
        }
        if (!string.IsNullOrWhiteSpace(options.AuthToken))
        {
            childEnvironment["ANTHROPIC_AUTH_TOKEN"] = options.AuthToken!;
        }

        // Frontier yolunda boyut bayraklari verilmez.
        if (!options.Frontier && options.DeclaredContextTokens is { } window)
        {
            // Size limits are passed only on the non-frontier path, and only when the option has a
            // value; with no value the variable is left unset.
            childEnvironment["CLAUDE_CODE_MAX_CONTEXT_TOKENS"] = window.ToString();
        }
        if (!options.Frontier && options.MaxOutputTokens is { } outputBudget)
        {
            childEnvironment["CLAUDE_CODE_MAX_OUTPUT_TOKENS"] = outputBudget.ToString();
        }

        // On the frontier path the model argument is null, so the CLI picks its own default model.
        var command = ClaudeCliCommand.BuildPrint(
            options.Launcher,
            trap.Recipe,
            options.Frontier ? null : modelKey,
            scenario.ToolSurface,
            workDir,
            bare: false,
            ambientContextWindow: null,
            childEnvironment: childEnvironment);

        var commandLine = command.CommandLine;
        // The exact command line is saved before launch, so it is on disk even if the run is cut
        // short or throws.
        File.WriteAllText(Path.Combine(runDir, "command.txt"), commandLine + Environment.NewLine);

        var scanner = new ToolProtocolScanner();
        // The detector counts repeated identical tool calls and trips once the configured
        // threshold is reached; its state also feeds the loop fields of the result.
        var loopDetector = new RepeatedToolCallDetector(options.LoopCutThreshold);
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        // Zaman asimi bagli baglanti: dis istek iptali ve yapisal dongu kesme
        // ayni iptal hattini kullanir.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout and the loop cut cancel the same linked source, so the catch below has to
        // tell them apart.
        timeoutCts.CancelAfter(options.Timeout);

        // Gozlem penceresinin baslangici: surec baslatilmadan ONCE alinir.
        var observationWindowStart = DateTime.UtcNow;
        // The stopwatch covers only the process run, not the snapshots, parsing and record writing
        // that follow.
        var stopwatch = Stopwatch.StartNew();
        var timedOut = false;
        // Stays at -1 when the run is cancelled, because no process result comes back.
        var exitCode = -1;
        // Stays null after a cancellation, which makes ProcessDrain null in the result.
        ProcessResult? processResult = null;
        try
        {
            var r = await ClaudePrintCommandRunner.RunPrintAsync(
                _processRunner,
                command,
                onStdoutLine: line =>
                {
                    // The full text is kept so that it can be parsed again once the process has
                    // ended.
                    stdout.AppendLine(line);
                    // The scanner takes raw bytes without the newline; its SawToolUse and
                    // IsMalformed flags are read once the run is over.
                    scanner.Append(Encoding.UTF8.GetBytes(line));
                    // Once the detector trips, the linked token is cancelled at most once; this
                    // ends the process through the same path as a timeout.
                    loopDetector.Append(line);
                    // Yapisal dongu kesmesi.
                    if (loopDetector.Tripped && !timeoutCts.IsCancellationRequested) { timeoutCts.Cancel(); }
                },
                onStderrLine: line => stderr.AppendLine(line),
                cancellationToken: timeoutCts.Token);
            exitCode = r.ExitCode;
            // Kept so the drain report can be built from the result; it is only set when the run
            // returns normally.
            processResult = r;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Yapisal dongu kesmesi zaman asimi sayilmaz.
            timedOut = !loopDetector.Tripped;
        }
        // The catch filter lets a cancellation by the caller propagate; only timeout and loop cuts
        // are handled here, and a loop cut leaves timedOut false.
        stopwatch.Stop();

        // Snapshots and stray-path checks run after the process has finished, so they see the
        // final state of the tree.
        var fixtureAfter = CliFixtureSnapshot.Capture(fixtureDir);
        var strayPaths = CliFixtureSnapshot.StrayPaths(workDir, fixtureDir, trap);
        var stdoutText = stdout.ToString();
        // Each parser splits the same stdout text on its own, and each skips lines that are not
        // JSON objects.
        var terminal = ParseTerminalOutcome(stdoutText);
        // Writes outside the work tree are found in the stream text, not from the file system.
        var outsideTreeWrites = OutsideTreeWriteDetector.Detect(stdoutText, workDir);
        var ambient = ParseAmbientSurface(stdoutText);
        // All fields are collected here first; the record writer and callers read from this object
        // instead of from the raw streams.
        var run = new CliProbeRunResult(
            TrapId: trap.Id,
            Repeat: repeat,
            Arm: options.Arm,
            ModelKey: modelKey,
            ExitCode: exitCode,
            TimedOut: timedOut,
            Duration: stopwatch.Elapsed,
            SawToolUse: scanner.SawToolUse,
            Malformed: scanner.IsMalformed,
            RunDir: runDir,
            CommandLine: commandLine,
            Stdout: stdoutText,
            Stderr: stderr.ToString(),
            ToolSurface: scenario.ToolSurface,
            FixtureAfter: fixtureAfter,
            StrayPaths: strayPaths,
            Ambient: ambient,
            LoopCut: loopDetector.Tripped,
            LoopRepeatCount: loopDetector.RepeatCount,
            LoopTool: loopDetector.ToolName,
            ApiRetries: ParseApiRetries(stdoutText),
            null,
            TerminalError: terminal.ErrorReason,
            CleanExit: terminal.Clean,
            OutsideTreeWrites: outsideTreeWrites,
            ProcessDrain: CliProcessDrain.From(processResult));

        // Yerel istek gozlemcisi (v5).
        var pull = await LocalAnthropicObservationReader.FetchAsync(options.ObservationBaseUrl ?? options.BaseUrl, observationWindowStart);

        // The observation window start is taken before launch, so requests sent right after the
        // process starts still fall inside the window.
        WriteRecord(runDir, run, scenario, trap, options, observationWindowStart, workDir, pull);

        // Passing CancellationToken.None means reaping is not cut short by the caller's token once
        // the run has finished.
        await WslCaseResidueReaper.ReapAsync(_processRunner, options.Launcher, workDir, CancellationToken.None);

        return run;
    }

    /// <summary>
    /// Deletes the whole work tree and then writes each fixture entry, creating parent folders as
    /// needed.
    /// </summary>
    private static void ResetFixture(string workDir, string fixtureDir, CliTrap trap)
    {
        // Tuzak is agacini komple sil, sonra fixture'u kur.
        if (Directory.Exists(workDir))
        {
            // Removing the whole tree also clears files left by an earlier run with the same run
            // id and repeat.
            Directory.Delete(workDir, recursive: true);
        }

        Directory.CreateDirectory(fixtureDir);
        foreach (var (relativePath, contents) in trap.Fixture)
        {
            // Fixture keys use forward slashes; they are changed to the platform separator, so
            // "src/a.cs" becomes src\a.cs on Windows.
            var path = Path.Combine(fixtureDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written as UTF-8 without a byte order mark, so files hold exactly the fixture text.
            File.WriteAllText(path, contents, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// <c>--output-format stream-json --verbose</c> akisinda <c>system/api_retry</c>
    /// olaylarini sayar; toplam bekleme suresini, son hata durumunu ve son hata
    /// metnini toplar.
    /// </summary>
    internal static CliApiRetrySummary ParseApiRetries(string stdout)
    {
        // Example: two retry events with delays of 500 and 1000 and statuses 429 then 529 give a
        // count of 2, a total of 1500 ms and a last status of 529.
        var count = 0;
        var totalDelayMs = 0;
        int? lastStatus = null;
        string? lastError = null;
        foreach (var rawLine in stdout.Split('\n'))
        {
            var line = rawLine.Trim();
            // Blank lines and lines not starting with an opening brace are skipped, as are lines
            // that fail to parse.
            if (line.Length == 0 || line[0] != '{') { continue; }

            JsonElement root;
            try { root = JsonDocument.Parse(line).RootElement; }
            catch (JsonException) { continue; }

            if (root.ValueKind != JsonValueKind.Object) { continue; }
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "system") { continue; }
            if (!root.TryGetProperty("subtype", out var subtype) || subtype.GetString() != "api_retry") { continue; }

            // Each matching event counts, even when its delay, status or error fields are missing
            // or have the wrong type.
            count++;
            if (root.TryGetProperty("retry_delay_ms", out var delay) &&
                delay.ValueKind == JsonValueKind.Number && delay.TryGetInt32(out var msValue))
            {
                totalDelayMs += msValue;
            }
            if (root.TryGetProperty("error_status", out var status) &&
                status.ValueKind == JsonValueKind.Number && status.TryGetInt32(out var statusValue))
            {
                // A later event replaces the earlier status, so only the last one is kept; the
                // error text below works the same way.
                lastStatus = statusValue;
            }
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
            {
                lastError = err.GetString();
            }
        }
        // With no retry events this returns a count of zero, a total of zero and null status and
        // error.
        return new CliApiRetrySummary(count, lastStatus, lastError, totalDelayMs);
    }

    /// <summary>
    /// Terminal result satirini (stream-json <c>"type":"result"</c>) arar; son
    /// satir gecerlidir. <c>is_error</c> true degilse temiz kapanis, aksi halde
    /// <c>terminal_reason</c> (yoksa "bilinmeyen") ve varsa alt-neden kaydedilir.
    /// </summary>
    internal static CliTerminalOutcome ParseTerminalOutcome(string stdout)
    {
        // Stays NotSeen if the stream has no result line, for example when the process was cut off
        // before finishing.
        var outcome = CliTerminalOutcome.NotSeen;
        foreach (var rawLine in stdout.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] != '{') { continue; }

            JsonElement root;
            try { root = JsonDocument.Parse(line).RootElement; }
            catch (JsonException) { continue; }

            if (root.ValueKind != JsonValueKind.Object) { continue; }
            // Every result line replaces the previous outcome, so the last one in the stream
            // decides.
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "result") { continue; }

            string reason;
            if (root.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var terminalReason = root.TryGetProperty("terminal_reason", out var tr) && tr.ValueKind == JsonValueKind.String
                    ? tr.GetString()
                    : null;
                // A missing or blank reason becomes "bilinmeyen"; with a result text mentioning
                // "output token maximum" the reason is "bilinmeyen/cikti-tavani-asildi".
                reason = string.IsNullOrWhiteSpace(terminalReason) ? "bilinmeyen" : terminalReason;
                var sub = SubClassifyTerminal(
                    root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.String
                        ? result.GetString()
                        : null);
                if (sub is not null) { reason = $"{reason}/{sub}"; }
                outcome = new CliTerminalOutcome(false, reason);
            }
            else { outcome = CliTerminalOutcome.CleanClose; }
        }
        return outcome;
    }

    /// <summary>
    /// <c>result</c> metnindeki parmak izinden alt-neden cikarir; taninmazsa null.
    /// </summary>
    internal static string? SubClassifyTerminal(string? message)
    {
        // The checks run in order and the first match wins, so text matching two patterns gets the
        // earlier label.
        if (string.IsNullOrWhiteSpace(message)) { return null; }
        if (message.Contains("output token maximum", StringComparison.OrdinalIgnoreCase)) { return "cikti-tavani-asildi"; }
        if (message.Contains("Failed to generate a valid tool call", StringComparison.OrdinalIgnoreCase)) { return "gecersiz-tool-call"; }
        if (message.Contains("Server error mid-response", StringComparison.OrdinalIgnoreCase)) { return "akis-ortada-kesildi"; }
        if (message.Contains("stalled mid-stream", StringComparison.OrdinalIgnoreCase)) { return "akis-durdu"; }
        if (message.Contains("Engine protocol", StringComparison.OrdinalIgnoreCase)) { return "motor-500"; }
        // Unknown text adds no suffix; the caller then keeps only the main reason.
        return null;
    }

    /// <summary>
    /// <c>system/init</c> olayinin model-gorunur ortam yuzunu (arac listesi,
    /// MCP sunuculari, beceriler, ajanlar, model, cwd, CLI surumu) ayiklar.
    /// </summary>
    internal static CliAmbientSurface? ParseAmbientSurface(string stdout)
    {
        // Only the first init event is used; the method returns from inside the loop as soon as it
        // finds one.
        foreach (var rawLine in stdout.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] != '{') { continue; }

            JsonElement root;
            try { root = JsonDocument.Parse(line).RootElement; }
            catch (JsonException) { continue; }

            if (root.ValueKind != JsonValueKind.Object) { continue; }
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "system") { continue; }
            if (!root.TryGetProperty("subtype", out var subtype) || subtype.GetString() != "init") { continue; }

            static IReadOnlyList<string> StringArray(JsonElement root, string name)
            {
                if (!root.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
                {
                    // A missing or non-array field gives an empty list rather than null.
                    return new List<string>();
                }
                return arr.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
            }

            // Only the length of these arrays is kept, not their contents.
            static int Count(JsonElement root, string name) =>
                root.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
                    ? arr.GetArrayLength()
                    : 0;

            return new CliAmbientSurface(
                ToolsAdvertised: StringArray(root, "tools"),
                McpServerCount: Count(root, "mcp_servers"),
                SkillCount: Count(root, "skills"),
                AgentCount: Count(root, "agents"),
                ReportedModel: root.TryGetProperty("model", out var m) ? m.GetString() : null,
                ReportedCwd: root.TryGetProperty("cwd", out var cwd) ? cwd.GetString() : null,
                CliVersion: root.TryGetProperty("claude_code_version", out var ver) && ver.ValueKind == JsonValueKind.String
                    ? ver.GetString()
                    : null);
        }

        // Null means no init event was seen; VersionWarning turns this into its no-init warning.
        return null;
    }

    /// <summary>
    /// Shared options give indented output in every run.json.
    /// </summary>
    private static readonly JsonSerializerOptions RecordJson = new() { WriteIndented = true };

    /// <summary>
    /// Writes three files to the output directory: the raw stdout, the raw stderr and the
    /// structured run.json.
    /// </summary>
    private static void WriteRecord(
        string runDir,
        CliProbeRunResult run,
        CliTrapScenario scenario,
        CliTrap trap,
        CliProbeOptions options,
        DateTime startedUtc,
        string workDir,
        LocalAnthropicObservationReader.ObservationPull? pull)
    {
        // Null when no observation pull came back; both observation blocks below are then written
        // as null.
        var calls = pull?.Requests;
        // The stdout file holds the stream exactly as it was buffered, one event per line, so it
        // can be parsed again later.
        File.WriteAllText(Path.Combine(runDir, "stdout.jsonl"), run.Stdout);
        File.WriteAllText(Path.Combine(runDir, "stderr.txt"), run.Stderr);

        // An anonymous object keeps the field names of run.json exactly as written here; renaming
        // a property changes the file format.
        var record = new
        {
            recordVersion = RecordVersion,
            arm = run.Arm,
            scenarioId = scenario.ScenarioId,
            axis = scenario.Axis,
            trapId = trap.Id,
            trapTitle = trap.Title,
            repeat = run.Repeat,
            model = run.ModelKey,
            baseUrl = options.BaseUrl,
            toolSurface = run.ToolSurface,
            startedUtc = startedUtc,
            durationSeconds = Math.Round(run.Duration.TotalSeconds, 2),
            exitCode = run.ExitCode,
            timedOut = run.TimedOut,
            timeoutSec = options.Timeout.TotalSeconds,
            sawToolUse = run.SawToolUse,
            malformed = run.Malformed,
            loopCut = run.LoopCut,
            loopRepeatCount = run.LoopRepeatCount,
            loopTool = run.LoopTool,
            loopCutThreshold = options.LoopCutThreshold,
            terminalError = run.TerminalError,
            cleanExit = run.CleanExit,
            gradable = run.Gradable,
            instrumentBlock = run.InstrumentBlock,
            apiRetryCount = run.ApiRetries is null ? null : new
            {
                count = run.ApiRetries.Count,
                lastErrorStatus = run.ApiRetries.LastErrorStatus,
                lastError = run.ApiRetries.LastError,
                totalDelayMs = run.ApiRetries.TotalDelayMs,
            },
            workDir = workDir,
            ambient = CliAmbientRecord.Project(run.Ambient),
            ambientVersionWarning = CliAmbientRecord.VersionWarning(run.Ambient),
            // Surec ciktisi bosaltma karnesi (v5).
            processDrain = CliDrainRecord.Project(run.ProcessDrain),
            // Yerel istek gozlemcisi (v5).
            localObservation = calls is null ? null : new
            {
                requestCount = calls.Count,
                efforts = calls.Select(o => o.Effort).Distinct().ToArray(),
                thinkingDirectives = calls.Select(o => o.Thinking).Distinct().ToArray(),
                maxTokens = calls.Select(o => o.MaxTokens).Distinct().ToArray(),
                distinctModels = calls.Select(o => o.Model).Distinct().ToArray(),
                correlation = "zaman penceresi (kosum basi-sonu); seri kosum varsayimi",
            },
            upstreamFailures = pull is null ? null : new
            {
                count = pull.Failures.Count,
                statuses = pull.Failures.Select(f => f.Status).Distinct().ToArray(),
                stages = pull.Failures.Select(f => f.Stage).Distinct().ToArray(),
                entries = pull.Failures.Select(f => new
                {
                    at = f.At,
                    method = f.Method,
                    path = f.Path,
                    status = f.Status,
                    stage = f.Stage,
                    body = f.Body,
                }).ToArray(),
                correlation = "yalniz normalize katmanindan gecen istekler (E kolu); A/D kollari baypas eder",
            },
            residue = run.StrayPaths,
            outsideTreeWrites = (run.OutsideTreeWrites ?? Array.Empty<OutsideTreeWrite>()).Select(w => new { tool = w.Tool, path = w.Path, kind = w.Kind }).ToArray(),
            fixtureAfter = run.FixtureAfter,
            commandLine = run.CommandLine,
        };

        // The file is overwritten if it already exists, in step with the output directory that is
        // reused for the same run and repeat.
        File.WriteAllText(
            Path.Combine(runDir, "run.json"),
            JsonSerializer.Serialize(record, RecordJson));
    }
}

/// <summary>
/// Ortam yuzunun run.json projeksiyonu ve surum uyarilari.
/// </summary>
public static class CliAmbientRecord
{
    /// <summary><c>system/init</c> olayi hic gorulmedi.</summary>
    public const string VersionNoInit = "cli-version-no-init";

    /// <summary><c>system/init</c> geldi, surum alani okunamadi.</summary>
    public const string VersionUnread = "cli-version-unread";

    /// <summary>Ortam yuzunu run.json icin projekte eder; yoksa null.</summary>
    public static object? Project(CliAmbientSurface? ambient) =>
        ambient is null
            ? null
            : new
            {
                toolsAdvertised = ambient.ToolsAdvertised,
                mcpServerCount = ambient.McpServerCount,
                skillCount = ambient.SkillCount,
                agentCount = ambient.AgentCount,
                reportedModel = ambient.ReportedModel,
                reportedCwd = ambient.ReportedCwd,
                cliVersion = ambient.CliVersion,
            };

    /// <summary>
    /// Ortam yuzu yoksa <see cref="VersionNoInit"/>, surum bossa
    /// <see cref="VersionUnread"/>, aksi halde null.
    /// </summary>
    public static string? VersionWarning(CliAmbientSurface? ambient) =>
        ambient is null ? VersionNoInit : string.IsNullOrWhiteSpace(ambient.CliVersion) ? VersionUnread : null;
}

/// <summary>
/// Surec ciktisi bosaltma karnesi (v5).
/// </summary>
public sealed record CliProcessDrain(bool DrainTimedOut, int SinkFailures)
{
    /// <summary>
    /// Bosaltma zaman asimina ugramadi ve hicbir satir sink hatasi vermedi.
    /// </summary>
    public bool Complete => !DrainTimedOut && SinkFailures == 0;

    /// <summary>
    /// Surec sonucundan karneyi uretir; sonuc yoksa null.
    /// </summary>
    public static CliProcessDrain? From(ProcessResult? result) =>
        result is null ? null : new CliProcessDrain(result.DrainTimedOut, result.SinkFailures);

    /// <summary>
    /// Notlanan metin eksikse nedenini dondurur; eksik degilse null.
    /// </summary>
    public static string? BlockReason(CliProcessDrain? drain)
    {
        // No drain report means no process result, as after a cancelled run; this gives no block
        // reason.
        if (drain is null)
        {
            return null;
        }

        if (drain.DrainTimedOut)
        {
            // Example: a drain timeout together with 3 failing lines adds ", ayrica 3 satir sink
            // hatasi" to the timeout message.
            var qualifier = drain.SinkFailures > 0
                ? $", ayrica {drain.SinkFailures} satir sink hatasi"
                : "";
            // A drain timeout takes priority over line failures; the failures only appear as a
            // suffix.
            return $"surec ciktisi bosaltma tavaninda kesildi (drainTimedOut) -- notlanan metin eksik{qualifier}";
        }

        // Zero failures and no timeout gives null, which matches Complete being true.
        return drain.SinkFailures > 0
            ? $"surec ciktisinin {drain.SinkFailures} satiri sink'te hata verdi (sinkFailures) -- notlanan metin eksik"
            : null;
    }
}

/// <summary>
/// Bosaltma karnesinin run.json projeksiyonu ve geri okunmasi.
/// </summary>
public static class CliDrainRecord
{
    /// <summary>
    /// run.json icindeki alan adi.
    /// </summary>
    public const string FieldName = "processDrain";

    /// <summary>
    /// Karneyi run.json icin projekte eder; yoksa null.
    /// </summary>
    public static object? Project(CliProcessDrain? drain) =>
        drain is null ? null : new { drainTimedOut = drain.DrainTimedOut, sinkFailures = drain.SinkFailures };

    /// <summary>
    /// <paramref name="record"/> icinden karneyi okur; alan yoksa veya nesne
    /// degilse null.
    /// </summary>
    public static CliProcessDrain? Read(JsonElement record)
    {
        // Reads the same field names that Project writes; drainTimedOut is true only for a literal
        // JSON true, and a missing sinkFailures becomes 0.
        return record.TryGetProperty(FieldName, out var element) && element.ValueKind == JsonValueKind.Object
            ? new CliProcessDrain(
                element.TryGetProperty("drainTimedOut", out var timedOut) && timedOut.ValueKind == JsonValueKind.True,
                element.TryGetProperty("sinkFailures", out var failures) && failures.ValueKind == JsonValueKind.Number
                    ? failures.GetInt32()
                    : 0)
            : null;
    }
}
