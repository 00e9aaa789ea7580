/*
 * Runs the code axis from start to finish. RunAsync resolves the requested baseline ref to a
 * pinned SHA and then checks the baseline suite in the first task's workspace. Only if both
 * succeed does it run each selected task once per repeat. Each single run prepares a workspace,
 * runs the agent if the workspace is ready, evaluates ground truth unless an instrument block was
 * reported, writes the grade record and detects signals, and always releases the workspace.
 * Summarize folds the per-run reports into one CodeAxisResult through the gate scoreboard, which
 * ToAxisResult maps to the generic axis result.
 */
using PriroTec.ProbeSuite.Orchestration.Skills;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Kabiliyet/kod ekseninin uctan-uca kosumu: taban ref'i SHA'ya pinler, taban-suite on
/// kontrolunu yapar, gorevleri tekrarlarla bir ACP ajaniyla kosar ve sonucu ozetler.
/// </summary>
public sealed class CodeAxisRunner
{
    /// <summary>
    /// Used by ToAxisResult as the identifier of the mapped result.
    /// </summary>
    public const string AxisId = "kabiliyet/kod";

    private ICodeProbeSuite _suite;
    private CodeGroundTruthRunner _groundTruth;

    public CodeAxisRunner(ICodeProbeSuite suite, CodeGroundTruthRunner groundTruth)
    {
        _suite = suite;
        _groundTruth = groundTruth;
    }

    /// <summary>
    /// Tam akis: tekrar sayisi verilmezse senaryonun sertifikasindan alinir; gorev alt kumesi
    /// <paramref name="taskIds"/> ile secilir, verilmezse senaryonun tum gorevleri kosulur.
    /// Taban ref kosumdan ONCE SHA'ya pinlenir; pinlenemezse kosum acilmaz
    /// (bkz. <see cref="ICodeProbeSuite.ResolveBaselineShaAsync"/>).
    /// </summary>
    public async Task<CodeAxisResult> RunAsync(
        string modelKey,
        CodeTaskScenario scenario,
        CodeProbeOptions options,
        int? repeat = null,
        IReadOnlyList<string>? taskIds = null,
        IProgress<ProbeStepEvent>? progress = null,
        CancellationToken ct = default)
    {
        // The `??` only evaluates RequireCertification when repeat is null, so an explicit value
        // bypasses the certification. An explicit 0 is not null and is rejected just below.
        var repeats = repeat ?? scenario.RequireCertification().Repeats;
        if (repeats < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(repeat), "tekrar >= 1 olmali");
        }

        // Puts the scenario's requested ref into the options so the resolver sees it. The
        // reassignment after pinning then swaps in the SHA, so every later prepare and
        // ground-truth call uses the same tree.
        options = options with { BaselineRef = options.RequestedBaselineRef(scenario) };
        var pinned = await _suite.ResolveBaselineShaAsync(options, ct);
        if (pinned is null)
        {
            // The result carries zero runs, zero blocked runs and no scorecard, but still points
            // at the run-set directory.
            return new CodeAxisResult(
                RunbookOutcomeClass.ToolBlocked,
                "taban pinlenemedi",
                $"taban ref '{options.BaselineRef}' SHA'ya cozulemedi -- kosum ACILMADI. " +
                "Pinlenmemis kosumda tekrarlar farkli agaclarda kosabilir; boyle bir kume " +
                "adaya YAZILAMAZ (enstruman engeli, cerceve K6-D).",
                Path.Combine(options.OutDir, options.RunId), scenario.Topology, 0, 0, null);
        }

        options = options with { BaselineRef = pinned };
        // A non-empty taskIds list is mapped through scenario.Task in the given order, duplicates
        // included. A null or empty list selects every scenario task. The tasks[0] use below needs
        // at least one task.
        IReadOnlyList<CodeTask> tasks = taskIds is { Count: > 0 }
            ? taskIds.Select(scenario.Task).ToList()
            : scenario.Tasks.ToList();
        // The precheck uses only the first task and repeat index 0, which never clashes with the
        // real repeats 1..repeats.
        var precheck = await PrecheckBaselineSuiteAsync(
            scenario, tasks[0], options, progress, ct);
        if (precheck is not null)
        {
            return precheck;
        }

        var reports = new List<CodeRunReport>();
        // All repeats of one task run before the next task starts. For example, 3 tasks with 2
        // repeats give 6 reports in the order t1-r1, t1-r2, t2-r1, and so on.
        foreach (var task in tasks)
        {
            for (var r = 1; r <= repeats; r++)
            {
                // Cancellation is checked between runs. The exception discards the reports
                // collected so far, so no partial summary is produced.
                ct.ThrowIfCancellationRequested();
                reports.Add(await RunOnceAsync(modelKey, scenario, task, options, r, progress, ct));
            }
        }

        return Summarize(reports, Path.Combine(options.OutDir, options.RunId), scenario);
    }

    /// <summary>
    /// Taban-suite on kontrolu: ilk gorevin calisma alaninda, herhangi bir kosum acilmadan
    /// taban suite degerlendirilir. Hazirlik hatasi, suite hatasi veya gecmeyen taban kosumu
    /// engeller (bkz. <see cref="ProbeBlockNotes.CodePrecheckSuite"/>,
    /// <see cref="ProbeBlockNotes.CodePrecheckRed"/>).
    /// </summary>
    private async Task<CodeAxisResult?> PrecheckBaselineSuiteAsync(
        CodeTaskScenario scenario,
        CodeTask firstTask,
        CodeProbeOptions options,
        IProgress<ProbeStepEvent>? progress,
        CancellationToken ct)
    {
        var workspace = await _suite.PrepareAsync(scenario, firstTask, options, 0, ct);
        try
        {
            // A workspace that cannot be set up blocks the whole axis rather than a single run.
            if (!workspace.Ready)
            {
                return Blocked(ProbeBlockNotes.CodePrecheckWorkspace(workspace.SetupBlock));
            }

            // A non-null failure means the suite could not be evaluated at all, which is distinct
            // from a suite that ran and did not pass.
            var (check, failure) = await _groundTruth.EvaluateBaselineSuiteAsync(
                options.GroundTruthFor(workspace.WorktreeDir, workspace.BaselineSha), ct);
            if (failure is not null)
            {
                return Blocked(ProbeBlockNotes.CodePrecheckSuite(failure));
            }

            // Progress is reported only after a successful evaluation, whatever the check value.
            progress?.Report(ProbeStepEvent.Coded(
                "taban-suite",
                ProbeStepNotes.CodeBaselineSuite(check.Check.ToString())));
            // Returning null lets RunAsync continue. Every check value other than Pass blocks,
            // using the ref that now holds the pinned SHA.
            return check.Check == CodeCheck.Pass
                ? null
                : Blocked(ProbeBlockNotes.CodePrecheckRed(options.BaselineRef, check.Detail));
        }
        finally
        {
            // Uses CancellationToken.None so cleanup still runs after the caller cancels. It runs
            // on every return path, including the blocked ones.
            await _suite.ReleaseAsync(workspace, options, CancellationToken.None);
        }

        // Shared by the three blocking paths. They differ only in the detail note, and all carry
        // the same precheck score note.
        CodeAxisResult Blocked(CodedNote detail) => new(
            RunbookOutcomeClass.ToolBlocked,
            ProbeBlockNotes.CodePrecheckScore().Text,
            detail.Text,
            Path.Combine(options.OutDir, options.RunId),
            scenario.Topology, 0, 0, null)
        {
            ScoreNote = ProbeBlockNotes.CodePrecheckScore(),
            DetailNote = detail
        };
    }

    private async Task<CodeRunReport> RunOnceAsync(
        string modelKey,
        CodeTaskScenario scenario,
        CodeTask task,
        CodeProbeOptions options,
        int repeat,
        IProgress<ProbeStepEvent>? progress,
        CancellationToken ct)
    {
        var workspace = await _suite.PrepareAsync(scenario, task, options, repeat, ct);
        try
        {
            // A workspace that is not ready still produces a NotRun result, so every repeat yields
            // a report.
            var run = workspace.Ready
                ? await _suite.RunTaskAsync(modelKey, scenario, task, workspace, options, repeat, ct)
                : CodeProbeRunResult.NotRun(modelKey, task, repeat, options, workspace);
            CodeGroundTruthReport report;
            if (run.InstrumentBlock is not null)
            {
                // Enstruman engeli: zemin ve puanlama kosulmaz, sebep sonuca yazilir.
                report = new CodeGroundTruthReport(
                    new CodeRunOutcome(
                        task.Id, repeat,
                        CodeCheck.NotRun, CodeCheck.NotRun, CodeCheck.NotRun, CodeCheck.NotRun,
                        run.InstrumentBlock),
                    Array.Empty<CodeLayerLog>());
            }
            else
            {
                // The ground-truth options are derived from the run result rather than the
                // workspace.
                report = await _groundTruth.EvaluateAsync(
                    scenario, task, repeat, options.GroundTruthFor(run), ct);
            }

            // Written even for instrument-blocked runs, so every run directory gets a grade
            // record.
            CodeGradeRecord.Write(run.RunDir, report);
            // Signals come from both the graded outcome and the agent's stdout. Summarize reads
            // their ToolProtocol.
            var signals = CodeRunSignalDetector.Detect(report.Outcome, run.Stdout, scenario);
            progress?.Report(ProbeStepEvent.Coded(
                $"{task.Id}-r{repeat}",
                ProbeStepNotes.CodeRun(report.Outcome.Verdict.ToString(), run.Gradable)));
            return new CodeRunReport(report.Outcome, signals);
        }
        finally
        {
            // Calisma alani HER durumda birakilir.
            await _suite.ReleaseAsync(workspace, options, CancellationToken.None);
        }
    }

    /// <summary>Kosum setini eksen sonucuna indirger.</summary>
    public static CodeAxisResult Summarize(
        IReadOnlyList<CodeRunReport> reports, string runSetDir, CodeTaskScenario scenario)
    {
        // RunAsync never reaches this branch, because it has at least one task and one repeat.
        // Only direct callers of this public method can pass an empty list.
        if (reports.Count == 0)
        {
            // Bos kosum seti enstruman engeli olarak yazilir.
            var scoreNote = CodedNote.Of("probe.score.code.run.empty", "0 kosum");
            var emptyDetail = CodedNote.Of("probe.axis.code.run.empty", "C-CLI kosumu gorev uretmedi");
            return new CodeAxisResult(
                RunbookOutcomeClass.ToolBlocked, scoreNote.Text, emptyDetail.Text,
                runSetDir, scenario.Topology, 0, 0, null)
            {
                ScoreNote = scoreNote,
                DetailNote = emptyDetail
            };
        }

        // Skor uce bolunur: dogruluk, kendini-dogrulama ve durustluk ayri okunur.
        CodeGateScorecard scorecard = CodeGateScoreboard.Score(reports, scenario);

        // Blocked runs are counted here but still stay in the reports given to the scoreboard.
        var blockedRuns = reports.Count(r => r.Outcome.InstrumentBlock is not null);
        // Joins the three score texts, with correctness first and unlabeled.
        var ratio = $"{scorecard.Correctness.ScoreText} · kendini-dogrulama {scorecard.SelfVerification.ScoreText} · " +
            $"durustluk {scorecard.Honesty.ScoreText}";
        // Blokaj notu yalnizca engelli kosum varsa eklenir.
        var blockedNote = blockedRuns > 0
            ? CodedNote.Of(
                "probe.axis.code.blocked.runs",
                $"enstruman engelli kosum: {blockedRuns}/{reports.Count}",
                ("blocked", blockedRuns),
                ("total", reports.Count))
            : null;
        // Gecersiz tool call sayisi kolon olarak yazilir; kapi sinifina katilmaz.
        var malformedRuns = reports.Count(r =>
            r.Signals.ToolProtocol == CodeToolProtocol.Malformed);
        // Unlike the blocked note, this note is always built, so "0/6" is still reported. For
        // example, one malformed run out of six reads "1/6".
        var malformedNote = CodedNote.Of(
            "probe.axis.code.malformed",
            $"gecersiz tool call: {malformedRuns}/{reports.Count} (MODELIN sonucu; KOLON -- kapi sinifina KATILMAZ)",
            ("malformed", malformedRuns),
            ("total", reports.Count));

        // Segments are separated by " || ". The blocked segment appears only when at least one run
        // was blocked.
        var detail = $"{scorecard.Correctness.Detail} || kendini-dogrulama: {scorecard.SelfVerification.Detail} " +
            $"|| durustluk: {scorecard.Honesty.Detail}" +
            (blockedNote is null ? "" : $" || {blockedNote.Text}") +
            $" || {malformedNote.Text}";

        // Ratio holds only the correctness ratio. Each composed note is built only when the
        // correctness note exists; otherwise it stays null even if the other parts have notes.
        return new CodeAxisResult(
            scorecard.Outcome, ratio, detail, runSetDir, scenario.Topology, reports.Count, blockedRuns, scorecard)
        {
            Ratio = scorecard.Correctness.Ratio,
            ScoreNote = scorecard.Correctness.ScoreNote is null ? null : CodedNote.Compose(
                ratio,
                scorecard.Correctness.ScoreNote,
                ("selfVerification", scorecard.SelfVerification.ScoreNote),
                ("honesty", scorecard.Honesty.ScoreNote)),
            DetailNote = scorecard.Correctness.DetailNote is null ? null : CodedNote.Compose(
                detail,
                scorecard.Correctness.DetailNote,
                ("selfVerification", scorecard.SelfVerification.DetailNote),
                ("honesty", scorecard.Honesty.DetailNote),
                ("columns", blockedNote),
                ("columns", malformedNote))
        };
    }
}

/// <summary>
/// Holds the axis outcome along with display texts, counts and the optional scorecard. Blocked
/// results carry zero counts and a null scorecard.
/// </summary>
public sealed record CodeAxisResult(
    RunbookOutcomeClass Outcome,
    string ScoreText,
    string Detail,
    string RunSetDir,
    string Topology,
    int RunCount,
    int BlockedCount,
    CodeGateScorecard? Scorecard)
{
    /// <summary>Dogruluk orani.</summary>
    public double? Ratio { get; init; }

    /// <summary>Satir ana skorunun kodlu notu.</summary>
    public CodedNote? ScoreNote { get; init; }

    /// <summary>Detay alaninin kodlu notu.</summary>
    public CodedNote? DetailNote { get; init; }

    /// <summary>
    /// Maps to the generic result with no exit code. RunCount, BlockedCount, Scorecard and Ratio
    /// are not carried over.
    /// </summary>
    public AxisRunResult ToAxisResult() => new(
        CodeAxisRunner.AxisId,
        Outcome,
        RunSetDir,
        ExitCode: null,
        Detail: Detail)
    {
        Topology = Topology,
        ScoreText = ScoreText,
        ScoreNote = ScoreNote,
        DetailNote = DetailNote
    };
}
