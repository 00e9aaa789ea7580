/*
 * Drives one CLI probe run for a derived arm. ExecuteAsync opens the arm's optional fixture
 * workspace and delegates to ExecuteWithFixtureAsync. It releases the workspace in a finally
 * block, so release happens on success, failure and cancellation alike. Derived classes supply the
 * axis id, output tree, scenario loading, requested context length and the axis runner itself, and
 * may override load inspection and fixture opening. The helpers here build a blocked result, write
 * the environment record with runtime identity and filtered warnings, and unload models while
 * turning failure into a warning in the passed list.
 */
using System.Net.Http;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Orchestration.Fixtures;
using PriroTec.ProbeSuite.Orchestration.Review;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Shared CLI probe run: health gate, model load, arm-specific axis run, unload and environment record.
/// </summary>
public abstract partial class CliProbeExecutionBase<TScenario> : IProbeExecutionService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ProbeOutputRoot _outputRoot;
    private readonly CliHealthGate _healthGate;
    private readonly ProbeLocalTargetResolver _targets;

    protected CliProbeExecutionBase(
        IHttpClientFactory httpClientFactory,
        ProbeOutputRoot outputRoot,
        CliHealthGate healthGate,
        ProbeLocalTargetResolver targets)
    {
        _httpClientFactory = httpClientFactory;
        _outputRoot = outputRoot;
        _healthGate = healthGate;
        _targets = targets;
    }

    /// <summary>
    /// Used as the AxisId of the single axis in a blocked result.
    /// </summary>
    protected abstract string AxisId { get; }

    protected abstract string OutputTree { get; }

    /// <summary>Loads the bound fixture's scenario off the disposable workspace.</summary>
    protected abstract TScenario LoadScenario(ProbeFixtureWorkspace fixture);

    /// <summary>O run kimligine yukleme context uzunlugu.</summary>
    protected abstract long? RequestedContextLength(ProbeRunRecord run);

    /// <summary>
    /// Arm-specific axis runner.
    /// </summary>
    protected abstract Task<AxisRunResult> RunAxisAsync(CliArmRun<TScenario> arm, CancellationToken ct);

    /// <summary>
    /// Additional warnings derived from this load. By default, a context length deviation
    /// from the requested length.
    /// </summary>
    protected virtual void InspectLoad(
        ProbeRunRecord run,
        long? requested,
        LoadConfigSnapshot diskConfig,
        IReadOnlyDictionary<string, string> effectiveConfig,
        ProbeRunWarningList warnings)
    {
        // No warning is added when the arm requests no context length (null) or when validation
        // finds no deviation; only the text list is extended, not the notes.
        if (requested is { } req && EffectiveConfigValidation.ContextLengthDeviation(effectiveConfig, req) is { } message)
            warnings.Texts.Add(message);
    }

    /// <summary>Opens the run's fixture workspace; none by default.</summary>
    protected virtual ProbeFixtureWorkspace? OpenFixture(ProbeRunRecord run) => null;

    protected abstract IEnumerable<CodedText> CompletionWarnings { get; }

    public async Task<RunbookOrchestrationResult> ExecuteAsync(
        ProbeRunRecord run,
        IProgress<ProbeStepEvent>? progress = null,
        CancellationToken ct = default)
    {
        // The fixture is opened before the try, so an exception from OpenFixture propagates
        // without any release attempt.
        var fixture = OpenFixture(run);
        try { return await ExecuteWithFixtureAsync(run, fixture, progress, ct); }
        finally { if (fixture is not null) ProbeRunFixtures.Release(fixture); }
    }

    /// <summary>
    /// Builds a result with one Blocked axis and no evidence, exit code, load instance or configs,
    /// and an unloaded count of zero. The detail note supplies both the plain Detail text and
    /// DetailNote, and warning texts are copied as they stand at the moment of the call.
    /// </summary>
    private RunbookOrchestrationResult Blocked(string modelKey, CodedNote detail, ProbeRunWarningList warnings, bool gpuIdle) =>
        new(
            ModelKey: modelKey,
            Axes:
            [
                new AxisRunResult(
                    AxisId: AxisId,
                    Outcome: RunbookOutcomeClass.Blocked,
                    EvidencePath: null,
                    ExitCode: null,
                    Detail: detail.Text)
                {
                    Topology = "cli-curate",
                    DetailNote = detail
                }
            ],
            LoadInstanceId: null,
            EffectiveConfig: null,
            DiskConfig: null,
            Warnings: warnings.Texts.ToList(),
            GpuIdleAtStart: gpuIdle,
            UnloadedCount: 0)
        {
            WarningNotes = warnings.Notes
        };

    private static async Task WriteEnvironmentRecordAsync(
        HttpClient http,
        ProbeRunRecord run,
        string runRootDir,
        LoadConfigSnapshot diskConfig,
        IReadOnlyDictionary<string, string>? effectiveConfig,
        ProbeRunWarningList warnings,
        bool loaded,
        CancellationToken ct)
    {
        var warningList = warnings.Texts;
        // Runtime identity is queried only when a model was loaded; the same warning list is
        // handed to the reader, so anything it adds also goes through the filter below.
        var runtimeIdentity = loaded
            ? await RuntimeIdentityReader.ReadAsync(http, run.ModelKey!, warningList, ct)
            : null;
        // Warnings already recorded in the disk config are removed with an ordinal comparison, and
        // Except also collapses duplicates, e.g. [a, b, b, c] minus disk [a] gives [b, c].
        CliEnvironmentRecord.Write(
            runRootDir: runRootDir,
            model: run.ModelKey!,
            diskConfig: diskConfig,
            effectiveConfig: effectiveConfig,
            warnings: warningList.Except(diskConfig.Warnings, StringComparer.Ordinal).ToList(),
            runtimeIdentity: runtimeIdentity,
            samplingDeclared: run.SamplingDeclared);
    }

    private static async Task<int> TryUnloadAsync(IModelLifecycle lifecycle, ProbeRunWarningList warnings, CancellationToken ct)
    {
        // Any exception, including cancellation, is caught and recorded as a warning, so the
        // caller carries on with zero unloaded models instead of failing.
        try
        {
            return await lifecycle.UnloadAllAsync(ct);
        }
        catch (Exception ex)
        {
            warnings.Add(UnloadFailed(ex));
            return 0;
        }
    }

    /// <summary>
    /// The exception message is used both to format the localized text and as the named error
    /// argument.
    /// </summary>
    internal static CodedText UnloadFailed(Exception ex) =>
        CodedText.Of("probe.run.warning.unload.failed",
            ConductorMessages.Text("probe.run.warning.unload.failed", ("error", ex.Message)),
            ("error", ex.Message));
}
