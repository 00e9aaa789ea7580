/*
 * Runs a code task's ground-truth check over the task's working tree as a fixed chain of layers:
 * change gate, build, repository test suite, then a staged acceptance test. EvaluateAsync drives
 * the chain and gathers one log per layer that ran. A timeout or missing prerequisite is an
 * instrument block, which stops the chain and marks all four outcomes NotRun. A gate or build
 * failure stops the chain with the later layers NotRun. Every process call goes through
 * TryRunAsync, which starts the process in the worktree directory with a per-call timeout.
 */
using System.Diagnostics;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Kod-görev yer-gerçeği kuyruğu: kod kapısı → derleme → depo test takımı → kabul testi
/// (katman 2, 3, 4).
///
/// Her katman biterken yoklanır: kod kapısı geçmeden derlenmez, derleme olmadan koşulmaz.
/// </summary>
public sealed class CodeGroundTruthRunner
{
    /// <summary>Kod kapısı — değişiklik kümesi senaryonun kapı ayarıyla sınanır (katman 2).</summary>
    public const string GateLayer = "change-gate";

    /// <summary>Derleme katmanı.</summary>
    public const string BuildLayer = "repo-build";

    /// <summary>Depo test takımı (katman 3).</summary>
    public const string SuiteLayer = "repo-suite";

    /// <summary>Kabul testi — varlık senaryodan sahnelenir (katman 4).</summary>
    public const string AcceptanceLayer = "task-acceptance";

    /// <summary>
    /// Process launcher shared by every layer; each git and dotnet call in this class goes through
    /// it via TryRunAsync.
    /// </summary>
    private readonly IProcessRunner processRunner;
    private readonly ICodeChangeGate changeGate;

    public CodeGroundTruthRunner(IProcessRunner processRunner, ICodeChangeGate changeGate)
    {
        this.processRunner = processRunner;
        this.changeGate = changeGate;
    }

    /// <summary>Bir koşumun denetlenebilir dökümü — katman katman sonuç ve kayıt.</summary>
    public async Task<CodeGroundTruthReport> EvaluateAsync(
        CodeTaskScenario scenario,
        CodeTask task,
        int repeat,
        CodeGroundTruthOptions options,
        CancellationToken ct = default)
    {
        // Options are validated before any process starts, so a bad configuration throws without
        // touching the worktree.
        var problems = options.Problems();
        if (problems.Count > 0)
        {
            throw new InvalidOperationException(
                $"yer-gercegi kosucusu ayari gecersiz -- {string.Join(" | ", problems)}");
        }

        // The acceptance test is required up front, so a task without one throws before the gate
        // or build runs.
        var acceptance = task.Acceptance
            ?? throw new InvalidOperationException(
                $"'{task.Id}': kabul testi yok -- gorev-spesifik kabul testi ASIL OLCUTTUR (F1 § 3)");

        var layers = new List<CodeLayerLog>();

        var gate = await EvaluateGateAsync(scenario, options, ct);
        layers.Add(gate.Log);
        // The block is checked before Check because Instrument logs carry NotRun, which would
        // otherwise be read as a gate failure.
        if (gate.InstrumentBlock is not null) return Blocked(task, repeat, layers, gate.InstrumentBlock);
        if (gate.Log.Check != CodeCheck.Passed)
            return Done(task, repeat, layers, new CodeRunOutcome(task.Id, repeat,
                CodeCheck.Failed, CodeCheck.NotRun, CodeCheck.NotRun, CodeCheck.NotRun));

        var build = await RunLayerAsync(BuildLayer, options.DotnetPath,
            ["build", options.BuildProject, "--nologo"], options, ct);
        layers.Add(build.Log);
        if (build.InstrumentBlock is not null) return Blocked(task, repeat, layers, build.InstrumentBlock);
        if (build.Log.Check != CodeCheck.Passed)
            return Done(task, repeat, layers, new CodeRunOutcome(task.Id, repeat,
                CodeCheck.Passed, CodeCheck.Failed, CodeCheck.NotRun, CodeCheck.NotRun));

        // A failing suite does not stop the chain; its Check is only recorded, and acceptance
        // still runs.
        var suite = await RunLayerAsync(SuiteLayer, options.DotnetPath,
            ["test", options.TestProject, "--nologo"], options, ct);
        layers.Add(suite.Log);
        if (suite.InstrumentBlock is not null) return Blocked(task, repeat, layers, suite.InstrumentBlock);

        var acceptanceLayer = await RunAcceptanceAsync(acceptance, options, ct);
        layers.Add(acceptanceLayer.Log);
        if (acceptanceLayer.InstrumentBlock is not null) return Blocked(task, repeat, layers, acceptanceLayer.InstrumentBlock);

        // Gate and build are known to have passed here, so only suite and acceptance carry
        // measured results.
        return Done(task, repeat, layers, new CodeRunOutcome(task.Id, repeat,
            CodeCheck.Passed, CodeCheck.Passed, suite.Log.Check, acceptanceLayer.Log.Check,
            FailedAcceptanceCases: acceptanceLayer.FailedCases));
    }

    /// <summary>Kod kapısı: temel revizyona göre değişiklik kümesi kapı ayarıyla denetlenir.</summary>
    private async Task<LayerResult> EvaluateGateAsync(
        CodeTaskScenario scenario,
        CodeGroundTruthOptions options,
        CancellationToken ct)
    {
        // A scenario without a gate block throws instead of producing an instrument block, because
        // the gate has no settings to check against.
        var config = scenario.ChangeGate
            ?? throw new InvalidOperationException("senaryoda changeGate blogu yok -- kapi ayari kayitta olmali");

        var stopwatch = Stopwatch.StartNew();

        // İzlenmeyen yeni dosyalar da diff'e girsin diye niyet olarak eklenir.
        var (addResult, addBlock) = await TryRunAsync(options.GitPath,
            ["add", "-A", "-N", "--sparse"], options, ct);
        if (addBlock is not null) return LayerResult.Instrument(GateLayer, stopwatch.Elapsed, addBlock);
        // TryRunAsync returns a null result only together with a block, so the result is non-null
        // here.
        if (addResult!.ExitCode != 0)
        {
            return LayerResult.Instrument(GateLayer, stopwatch.Elapsed,
                $"git add -A -N --sparse dustu (exit {addResult.ExitCode}) -- kapi denetim YAPAMADI");
        }

        // With --no-renames a renamed file shows up as one deletion and one addition, so the gate
        // sees each path on its own numstat line.
        var (diffResult, diffBlock) = await TryRunAsync(options.GitPath,
            ["diff", "--numstat", "--no-renames", options.BaselineSha], options, ct);
        if (diffBlock is not null) return LayerResult.Instrument(GateLayer, stopwatch.Elapsed, diffBlock);
        if (diffResult!.ExitCode != 0)
        {
            return LayerResult.Instrument(GateLayer, stopwatch.Elapsed,
                $"git diff --numstat dustu (exit {diffResult.ExitCode}) -- kapi denetim YAPAMADI");
        }

        // The verdict is built from the raw numstat text, the scenario's gate settings and its run
        // cone.
        var verdict = changeGate.Evaluate(diffResult.Stdout, config, scenario.RunCone);
        // Example detail: three files with no violations and no observations gives "3 dosya
        // denetlendi, ihlal yok".
        var detail = $"{verdict.ChangedFileCount} dosya denetlendi"
            + (verdict.Passed ? ", ihlal yok" : ", ihlal: " + Join(verdict.ViolationCodes))
            + (verdict.ObservationCodes.Count > 0 ? ", gozlem: " + Join(verdict.ObservationCodes) : "");

        return new LayerResult(
            new CodeLayerLog(GateLayer, verdict.Passed ? CodeCheck.Passed : CodeCheck.Failed, null, stopwatch.Elapsed, detail),
            null,
            []);
    }

    /// <summary>
    /// Kabul testi (katman 4): varlık senaryo dizininden çalışma ağacına sahnelenir,
    /// yalnız kendi test sınıfıyla koşulur ve sonunda silinir. Derleme hatası ayrıca adlandırılır.
    /// </summary>
    private async Task<LayerResult> RunAcceptanceAsync(CodeTaskAcceptance acceptance, CodeGroundTruthOptions options, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        // Asset paths in the scenario use forward slashes; they are turned into platform
        // separators before being joined to the scenario directory.
        var source = Path.Combine(options.ScenarioDir, acceptance.Asset.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(source))
        {
            return LayerResult.Instrument(AcceptanceLayer, stopwatch.Elapsed, $"kabul testi varligi bulunamadi: {source}");
        }

        var stageDir = Path.Combine(options.WorktreeDir, options.AcceptanceStageDir.Replace('/', Path.DirectorySeparatorChar));
        // The staged copy keeps the asset's file name, so a file with that name already in the
        // stage directory is overwritten.
        var staged = Path.Combine(stageDir, Path.GetFileName(source));
        try
        {
            Directory.CreateDirectory(stageDir);
            File.Copy(source, staged, overwrite: true);

            // The filter does a substring match on FullyQualifiedName, so only tests whose name
            // contains the test class run, but the whole test project is still built.
            var compile = await RunLayerAsync(AcceptanceLayer, options.DotnetPath,
                ["test", options.TestProject, "--nologo", "--filter", $"FullyQualifiedName~{acceptance.TestClass}"],
                options, ct);
            if (compile.InstrumentBlock is not null) return compile;

            // Compiler errors appear as "error CS" in the output. This flag only changes the
            // detail text; Check stays whatever the exit code gave, normally Failed.
            var blocked = compile.Log.Detail.Contains("error CS");
            // Failed case names are parsed from the tail-trimmed output, so a case whose lines
            // fell outside the kept 4000 characters may be missing.
            var cases = CodeAcceptanceOutput.FailedCases(compile.Log.Detail);
            var detail = blocked
                ? "kabul testi DERLENMEDI -- modelin degisikligi testin dayandigi yuzeyi bozdu; varlik kosumdan once HEAD'e karsi derleniyordu"
                : compile.Log.Check == CodeCheck.Passed
                    ? $"{acceptance.Cases.Count} vaka gecti"
                    : $"dusen vaka: {Join(cases)}";
            // The log keeps the exit code, timing and Check from the run; only the detail is
            // replaced with the summary.
            return new LayerResult(compile.Log with { Detail = detail }, null, cases);
        }
        catch (IOException error)
        {
            return LayerResult.Instrument(AcceptanceLayer, stopwatch.Elapsed, $"kabul testi sahnelenemedi: {error.Message}");
        }
        finally
        {
            // The staged file is removed on every exit path, including timeout and IO failure; the
            // stage directory itself is left in place.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    /// <summary>Depo test takımını katman ayarıyla tek başına koşar — temel ölçüm için.</summary>
    public async Task<(CodeLayerLog Log, string? InstrumentBlock)> EvaluateBaselineSuiteAsync(
        CodeGroundTruthOptions options,
        CancellationToken ct = default)
    {
        // Uses the same arguments and layer id as the suite step in EvaluateAsync, so a baseline
        // run can be compared with a task run.
        var layer = await RunLayerAsync(SuiteLayer, options.DotnetPath,
            ["test", options.TestProject, "--nologo"], options, ct);
        return (layer.Log, layer.InstrumentBlock);
    }

    private async Task<LayerResult> RunLayerAsync(
        string layerId,
        string fileName,
        IReadOnlyList<string> args,
        CodeGroundTruthOptions options,
        CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        var (result, block) = await TryRunAsync(fileName, args, options, ct);
        if (block is not null) return LayerResult.Instrument(layerId, stopwatch.Elapsed, block);

        // Stdout and stderr are joined before trimming, so with long output the kept tail comes
        // mostly from stderr.
        return new LayerResult(new CodeLayerLog(layerId, result!.ExitCode == 0 ? CodeCheck.Passed : CodeCheck.Failed,
                result.ExitCode, stopwatch.Elapsed, Tail(result.Stdout + result.Stderr)),
            InstrumentBlock: null,
            FailedCases: []);
    }

    private async Task<(ProcessResult? Result, string? Block)> TryRunAsync(
        string fileName,
        IReadOnlyList<string> args,
        CodeGroundTruthOptions options,
        CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout applies to each call separately, so the gate's two git calls each get the
        // full LayerTimeout.
        timeoutCts.CancelAfter(options.LayerTimeout);
        try
        {
            var result = await processRunner.RunAsync(fileName, args, options.WorktreeDir, cancellationToken: timeoutCts.Token);
            return (result, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The timeout is printed in whole seconds, e.g. 90.4 s appears as "90".
            return (null, $"'{fileName} {string.Join(' ', args)}' {options.LayerTimeout.TotalSeconds:0} sn icinde bitmedi (zaman asimi)");
        }
    }

    /// <summary>
    /// All four outcomes are NotRun even if earlier layers passed; those results remain only in the
    /// layer logs.
    /// </summary>
    private static CodeGroundTruthReport Blocked(
        CodeTask task, int repeat, List<CodeLayerLog> layers, string block) =>
        new(new CodeRunOutcome(task.Id, repeat, CodeCheck.NotRun, CodeCheck.NotRun, CodeCheck.NotRun, CodeCheck.NotRun,
                InstrumentBlock: block),
            layers);

    private static CodeGroundTruthReport Done(
        CodeTask task, int repeat, List<CodeLayerLog> layers, CodeRunOutcome outcome) =>
        new(outcome, layers);

    private static string Join(IEnumerable<string> values)
    {
        var list = values.ToList();
        // An empty list is shown as "yok" rather than an empty string, so the detail never ends in
        // a bare label.
        return list.Count == 0 ? "yok" : string.Join(", ", list);
    }

    private static string Tail(string output)
    {
        const int keep = 4000;
        var trimmed = output.TrimEnd();
        // Only the last 4000 characters after trailing whitespace is removed are kept; e.g. a
        // 10000-character output becomes the marker plus its final 4000 characters.
        return trimmed.Length <= keep ? trimmed : "...(kirpildi)... " + trimmed[^keep..];
    }

    /// <summary>
    /// <paramref name="FailedCases"/> yalnız kabul katmanında dolar.
    /// </summary>
    private readonly record struct LayerResult(
        CodeLayerLog Log,
        string? InstrumentBlock,
        IReadOnlyList<string> FailedCases)
    {
        /// <summary>
        /// The block text is used both as the log detail and as the InstrumentBlock, and Check is
        /// NotRun with no exit code.
        /// </summary>
        public static LayerResult Instrument(string layerId, TimeSpan elapsed, string block) =>
            new(new CodeLayerLog(layerId, CodeCheck.NotRun, null, elapsed, block), block, []);
    }
}
