/*
 * Runs a driveability screen that checks whether a model loaded in LM Studio can complete a small
 * tool-using task through the Claude CLI. RunAsync waits for the GPU to settle, loads the model at
 * a fixed context, seeds a fresh work directory with fixture files, runs the CLI with a bounded
 * timeout, and reads the JSON-lines transcript into a verdict plus a serialized detail record.
 * Every step writes its evidence under OutDir/RunId. Load or settle failures, and CLI exceptions,
 * end the run as a blocked outcome instead of a verdict.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.AgentCli;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Orchestration.Code;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Init-only optional settings; each stays null unless the caller sets it.
/// </summary>
public sealed record CeilingScreenOptions(string ModelKey, string RunId, string OutDir)
{
    public ScreenConfigPinCatalog? ConfigPins { get; init; }

    public string? EngineLogRoot { get; init; }

    public long? SearchTop { get; init; }
}

public sealed class DriveabilityScreen
{
    public const long ProbeContext = 32768L;

    public const long DeclaredContext = 28000L;

    public const long MaxOutput = 8000L;

    public static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(420.0);

    public const string TaskPrompt = "Once Grep aracini kullanarak bu dizinde 'ProbeMarker' gecen dosyalari bul (output_mode files_with_matches). Sonra Write araciyla 'result.txt' adli bir dosya olustur; icerigi tek satir olsun: bulunan dosya sayisi. Aciklama yazma.";

    public const string FixtureMarker = "ProbeMarker satiri";

    public const string ExpectedArtifact = "result.txt";

    public const int SettleAttempts = 20;

    public static IReadOnlyList<string> ToolSurface { get; } = new string[6] { "Bash", "Read", "Edit", "Write", "Glob", "Grep" };

    public static IReadOnlyList<string> FixtureFiles { get; } = new string[2] { "alpha.txt", "beta.txt" };

    public static IReadOnlyList<string> TemplateRejectionMarkers { get; } = new string[3] { "conversation roles must alternate", "applyPromptTemplate", "Jinja Exception" };

    /// <summary>
    /// Web defaults give the detail JSON camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions DetailJsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private readonly IModelLifecycle lifecycle;

    private readonly IProcessRunner processRunner;

    private readonly ScreenSettleDelays delays;

    public DriveabilityScreen(IModelLifecycle lifecycle, IProcessRunner processRunner, ScreenSettleDelays? settleDelays = null)
    {
        this.lifecycle = lifecycle;
        this.processRunner = processRunner;
        delays = settleDelays ?? ScreenSettleDelays.Default;
    }

    /// <summary>
    /// A caller cancellation propagates as an exception, while the screen's own timeout is recorded
    /// as a result, so the two can be told apart.
    /// </summary>
    public async Task<ScreenRunOutcome> RunAsync(DriveabilityScreenOptions options, IProgress<ProbeStepEvent> progress = null, CancellationToken ct = default(CancellationToken))
    {
        string resultMessage;
        string evidenceDir = Path.Combine(options.OutDir, options.RunId);
        // Created before anything can fail, so even a blocked outcome points at an existing
        // evidence directory.
        Directory.CreateDirectory(evidenceDir);
        string workDir = Path.Combine(options.WorkRoot, options.RunId);
        progress?.Report(ProbeStepEvent.Coded("settle", ProbeStepNotes.DriveSettle()));
        CodedNote settleBlock = await ScreenGpuSettler.SettleAsync(lifecycle, delays, SettleAttempts, ct);
        if (settleBlock != null)
        {
            return ScreenRunOutcome.Blocked(options.ModelKey, "driveability", settleBlock, evidenceDir);
        }

        PrepareWorkDir(workDir);
        progress?.Report(ProbeStepEvent.Coded("load", ProbeStepNotes.DriveLoad(options.ModelKey, 32768L)));
        try
        {
            // The load uses the same value as ProbeContext, 32768 tokens.
            LmStudioLoadResult loadResult = await lifecycle.LoadAsync(options.ModelKey, 32768L, null, ct);
            if (!loadResult.Loaded)
            {
                return Blocked(options, evidenceDir, ProbeBlockNotes.DriveLoadStatus(32768L, loadResult.Status ?? ""));
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Blocked(options, evidenceDir, ProbeBlockNotes.DriveLoadFailed(32768L, Clip(ex.Message, 160)));
        }

        // The CLI's declared limits match DeclaredContext and MaxOutput. The declared context
        // stays below the 32768 loaded, which leaves headroom.
        Dictionary<string, string> environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["CLAUDE_CODE_MAX_CONTEXT_TOKENS"] = "28000",
            ["CLAUDE_CODE_MAX_OUTPUT_TOKENS"] = "8000"
        };
        // A blank BaseUrl or AuthToken leaves that variable out entirely rather than setting it
        // empty.
        if (!string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            environment["ANTHROPIC_BASE_URL"] = options.BaseUrl;
        }

        if (!string.IsNullOrWhiteSpace(options.AuthToken))
        {
            environment["ANTHROPIC_AUTH_TOKEN"] = options.AuthToken;
        }

        // The prompt argument is the same text as TaskPrompt.
        ClaudePrintCommand printCommand = ClaudeCliCommand.BuildPrint(options.Launcher, "Once Grep aracini kullanarak bu dizinde 'ProbeMarker' gecen dosyalari bul (output_mode files_with_matches). Sonra Write araciyla 'result.txt' adli bir dosya olustur; icerigi tek satir olsun: bulunan dosya sayisi. Aciklama yazma.", options.ModelKey, ToolSurface, workDir, bare: false, null, environment);
        string commandLine = printCommand.CommandLine;
        // Written before the run, so the exact command survives even if the CLI throws or times
        // out.
        File.WriteAllText(Path.Combine(evidenceDir, "command.txt"), commandLine + Environment.NewLine);
        progress?.Report(ProbeStepEvent.Coded("run", ProbeStepNotes.DriveRun()));
        StringBuilder stdout = new StringBuilder();
        StringBuilder stderr = new StringBuilder();
        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(Timeout);
        Stopwatch stopwatch = Stopwatch.StartNew();
        bool timedOut = false;
        int exitCode = -1;
        CodedNote processBlock = null;
        try
        {
            exitCode = (await ClaudePrintCommandRunner.RunPrintAsync(processRunner, printCommand, delegate (string line)
            {
                stdout.AppendLine(line);
            }, delegate (string line)
            {
                stderr.AppendLine(line);
            }, timeoutCts.Token)).ExitCode;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            timedOut = true;
        }
        catch (Exception ex)
        {
            processBlock = ProbeBlockNotes.DriveCliFailed(Clip(ex.Message, 160));
        }

        stopwatch.Stop();
        string transcript = stdout.ToString();
        File.WriteAllText(Path.Combine(evidenceDir, "stdout.jsonl"), transcript);
        if (stderr.Length > 0)
        {
            File.WriteAllText(Path.Combine(evidenceDir, "stderr.txt"), stderr.ToString());
        }

        // The returned note is discarded here, so a failed settle after the run does not change
        // the verdict.
        await ScreenGpuSettler.SettleAsync(lifecycle, delays, SettleAttempts, ct);
        if (processBlock != null)
        {
            return Blocked(options, evidenceDir, processBlock);
        }

        // The artifact and tool-call count are only recorded in the detail. They do not affect the
        // verdict.
        bool artifactExists = File.Exists(Path.Combine(workDir, "result.txt"));
        int toolCallCount = CodeRunTranscript.Parse(transcript).ToolCalls.Count;
        CliTerminalOutcome terminalOutcome = ClaudeLocalCliSuite.ParseTerminalOutcome(transcript);
        resultMessage = LastResultMessage(transcript) ?? "";
        bool templateRejected = TemplateRejectionMarkers.Any((string m) => resultMessage.Contains(m, StringComparison.OrdinalIgnoreCase));
        // The verdict depends only on three things: no template-rejection marker in the final
        // result text, no terminal error reason, and no timeout.
        bool driveable = !templateRejected && terminalOutcome.ErrorReason == null && !timedOut;
        // The first matching cause wins: template rejection, then the terminal error reason, then
        // the timeout. For example, with no rejection, no error reason and a timeout, the text
        // reads zaman asimi (420 sn), built from Timeout.TotalSeconds formatted with no decimals.
        string artifactError = ((!driveable) ? (templateRejected ? "sablon reddi" : (terminalOutcome.ErrorReason ?? (timedOut ? $"zaman asimi ({Timeout.TotalSeconds:0} sn)" : "bilinmeyen"))) : null);
        progress?.Report(ProbeStepEvent.Coded("verdict", ProbeStepNotes.DriveVerdict(driveable ? "SURULEBILIR" : "SURULEMEZ", stopwatch.Elapsed, toolCallCount)));
        // Elapsed time is rounded to one decimal place, and the result message is clipped to 400
        // characters.
        return new ScreenRunOutcome(options.ModelKey, "driveability", driveable ? "SURULEBILIR" : "SURULEMEZ", null, null, JsonSerializer.Serialize(new DriveabilityDetail(32768L, 28000L, 8000L, Math.Round(stopwatch.Elapsed.TotalSeconds, 1), toolCallCount, artifactExists, templateRejected, terminalOutcome.ErrorReason != null, timedOut, terminalOutcome.ErrorReason, exitCode, artifactError, Clip(resultMessage, 400)), DetailJsonOptions), Array.Empty<string>(), evidenceDir);
    }

    private ScreenRunOutcome Blocked(DriveabilityScreenOptions options, string evidenceDir, CodedNote reason)
    {
        return ScreenRunOutcome.Blocked(options.ModelKey, "driveability", reason, evidenceDir);
    }

    /// <summary>
    /// Deleting any existing directory first means a reused RunId starts clean, so a result.txt
    /// left by an earlier run cannot count as this run's artifact.
    /// </summary>
    private static void PrepareWorkDir(string workDir)
    {
        if (Directory.Exists(workDir))
        {
            Directory.Delete(workDir, recursive: true);
        }

        Directory.CreateDirectory(workDir);
        foreach (string fixtureFile in FixtureFiles)
        {
            // Each fixture gets the FixtureMarker text with no byte-order mark, so both files
            // match a search for ProbeMarker.
            File.WriteAllText(Path.Combine(workDir, fixtureFile), "ProbeMarker satiri" + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
    }

    /// <summary>
    /// Scans every line and keeps the result string of the last object whose type is result, so a
    /// later result line overrides an earlier one. It returns null when no such line exists.
    /// </summary>
    internal static string? LastResultMessage(string stdout)
    {
        string result = null;
        string[] lines = stdout.Replace("\r\n", "\n").Split('\n');
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            // Skips blank lines and lines that do not start with an opening brace, such as plain
            // log output mixed into stdout.
            if (trimmed.Length == 0 || trimmed[0] != '{')
            {
                continue;
            }

            JsonElement root;
            try
            {
                root = JsonDocument.Parse(trimmed).RootElement;
            }
            catch (JsonException)
            {
                continue;
            }

            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var typeProperty) && !(typeProperty.GetString() != "result") && root.TryGetProperty("result", out var resultProperty) && resultProperty.ValueKind == JsonValueKind.String)
            {
                result = resultProperty.GetString();
            }
        }

        return result;
    }

    /// <summary>
    /// Truncates without any marker. For example, a 500-character message with max 160 keeps only
    /// its first 160 characters, and shorter values come back unchanged.
    /// </summary>
    private static string Clip(string value, int max)
    {
        if (value.Length <= max)
        {
            return value;
        }

        return value.Substring(0, max);
    }
}

/// <summary>
/// BetweenAttempts and Grace are passed to ScreenGpuSettler. None sets both waits to zero.
/// </summary>
public sealed record ScreenSettleDelays(TimeSpan BetweenAttempts, TimeSpan Grace)
{
    public static ScreenSettleDelays Default { get; } = new ScreenSettleDelays(TimeSpan.FromSeconds(2.0), TimeSpan.FromSeconds(6.0));

    public static ScreenSettleDelays None { get; } = new ScreenSettleDelays(TimeSpan.Zero, TimeSpan.Zero);
}

public sealed record DriveabilityScreenOptions(string ModelKey, string RunId, string OutDir)
{
    /// <summary>
    /// Work directories live under the system temp path, one subdirectory per RunId.
    /// </summary>
    public string WorkRoot { get; init; } = Path.Combine(Path.GetTempPath(), "probe-r1-driveability");

    public ClaudeCliLauncher Launcher { get; init; } = ClaudeCliLauncher.WslDefault;

    public string BaseUrl { get; init; } = "http://localhost:5100/local-anthropic";

    /// <summary>
    /// Setting BaseUrl or AuthToken to blank or whitespace stops RunAsync from exporting that
    /// variable.
    /// </summary>
    public string AuthToken { get; init; } = "lmstudio";
}
