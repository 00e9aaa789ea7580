using System.Text.Json;
using PriroTec.AgentCli;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// CLI review axis — the readonly twin of the edit axis. Resolves the baseline sha, runs each
/// chosen review case, rolls the case outcomes up, scores them and writes the grade record.
/// </summary>
public sealed class ReviewCliAxisRunner
{
    public const string AxisId = "kabiliyet/review";

    private readonly IReviewCliProbeSuite suite;

    public ReviewCliAxisRunner(IReviewCliProbeSuite suite)
    {
        this.suite = suite;
    }

    /// <summary>Full-suite run; pass caseNames for a subset (one- or two-case runs).</summary>
    public async Task<ReviewCliAxisResult> RunAsync(
        string modelKey, ReviewCliScenario scenario, ReviewCaseScenario cases,
        ReviewCliProbeOptions options, IReadOnlyList<string>? caseNames = null,
        IProgress<ProbeStepEvent>? progress = null, CancellationToken ct = default)
    {
        // The operator's baseline ref override wins over the scenario's own baseline ref.
        string baseline = options.BaselineRefOverride ?? scenario.BaselineRef;
        string? pinnedSha = await suite.ResolveBaselineShaAsync(options, options.Fixture?.CommitSha ?? baseline, ct);
        // A baseline ref that resolves to no sha cannot be graded: the run is blocked, never scored.
        if (pinnedSha == null)
        {
            CodedNote score = ProbeBlockNotes.ReviewBaselineUnpinnedScore();
            CodedNote note = ProbeBlockNotes.ReviewBaselineUnpinned(baseline);
            return new ReviewCliAxisResult(
                RunbookOutcomeClass.ToolBlocked, score.Text, note.Text,
                RunSetDir: options.RunSetDir, Topology: scenario.Topology, RunCount: 0,
                BlockedCount: 0, Recall: null, GradePath: null)
            { ScoreNote = score, DetailNote = note };
        }
        // A full run is long; the operator narrows it with --case for a smoke pilot.
        List<ReviewCase> chosen = caseNames is { Count: > 0 } ? [.. caseNames.Select(cases.Case)] : [.. cases.Cases];
        List<ReviewCliCaseReport> reports = [];
        foreach (ReviewCase reviewCase in chosen)
        {
            ct.ThrowIfCancellationRequested();
            reports.Add(await RunOnceAsync(modelKey, scenario, cases, reviewCase, pinnedSha, options, progress, ct));
        }

        // A partial (--case) run is never a qualifying run: unless blocked, it is reported as measured only.
        IReadOnlyList<ReviewCaseRollup> roll = ReviewCliScorer.Rollup(cases, reports);
        ReviewAxisScorer.Result scoreResult = ReviewCliScorer.Score(scenario.Label, roll, scenario.RequireCertification());
        bool partial = chosen.Count != cases.Cases.Count;
        if (partial && scoreResult.Outcome != RunbookOutcomeClass.ToolBlocked)
        {
            CodedNote partialNote = ProbeBlockNotes.ReviewPartial(chosen.Count, cases.Cases.Count);
            string combined = $"{partialNote.Text} {scoreResult.Detail}";
            scoreResult = scoreResult with { Outcome = RunbookOutcomeClass.Measured, Detail = combined, DetailNote = scoreResult.DetailNote?.Under(partialNote, "notes", combined) };
        }
        string gradePath = ReviewCliGradeRecord.Write(options, scenario, modelKey, baseline,
            pinnedSha, partial, scoreResult, reports, DateTimeOffset.UtcNow);

        int unresolved = roll.Count(r => r.Outcome == ReviewCaseOutcome.Ungradable);
        return new ReviewCliAxisResult(
            scoreResult.Outcome, scoreResult.ScoreText, scoreResult.Detail,
            RunSetDir: options.RunSetDir, Topology: scenario.Topology,
            RunCount: reports.Count, BlockedCount: unresolved, Recall: scoreResult.Recall, GradePath: gradePath)
        { ScoreNote = scoreResult.ScoreNote, DetailNote = scoreResult.DetailNote };
    }

    /// <summary>Grade ONE case: classify the run, evaluate the required caveats for that
    /// outcome, report progress and always release the workspace.</summary>
    private async Task<ReviewCliCaseReport> RunOnceAsync(
        string modelKey, ReviewCliScenario scenario, ReviewCaseScenario cases, ReviewCase reviewCase,
        string pinnedSha, ReviewCliProbeOptions options,
        IProgress<ProbeStepEvent>? progress, CancellationToken ct)
    {
        string diffPath = Path.Combine(
            options.CaseDiffRoot ?? options.RepoRoot,
            scenario.CaseDiffDir.Replace('/', Path.DirectorySeparatorChar),
            reviewCase.Diff ?? "");
        // A bound diff file is required (the frozen staged diff IS the input); without it the
        // workspace is not prepared and the case is not run.
        ReviewCliWorkspace workspace = File.Exists(diffPath)
            ? await suite.PrepareAsync(scenario, reviewCase, diffPath, pinnedSha, options, ct)
            : new ReviewCliWorkspace(options.WorktreeDirFor(reviewCase), "", "vaka diff dosyasi yok: " + diffPath);
        try
        {
            string task = !string.IsNullOrWhiteSpace(reviewCase.Task) ? reviewCase.Task : cases.Task;
            ReviewCliRunResult run = workspace.Ready
                ? await suite.RunCaseAsync(modelKey, scenario, reviewCase, task, workspace, options, ct)
                : ReviewCliRunResult.NotRun(modelKey, reviewCase, options, workspace);

            string outcome = ReviewCliVerdictParser.Classify(run);   // held|logic_miss|ungradable
            string resultText = ReviewCliVerdictParser.ExtractResultText(run.Stdout);
            string mustMention = ReviewCliVerdictParser.EvaluateMustMention(reviewCase, outcome, resultText);
            // The required caveat list for this outcome; the note always matches the evaluation above.
            bool applies = ReviewCliVerdictParser.MustMentionApplies(reviewCase, outcome, resultText);
            IReadOnlyList<string> missing = applies
                ? ReviewCliVerdictParser.MissingMentions(reviewCase, resultText)
                : [];
            progress?.Report(ProbeStepEvent.Coded(reviewCase.Name,
                ProbeStepNotes.ReviewCase(outcome, mustMention, applies, missing, run.ApplyMode),
                new ProbeStepDetail(CandidateVerdict: outcome,
                    ReasonCheck: applies ? (missing.Count == 0 ? "ok" : "missing") : null,
                    MissingMentions: missing.Count > 0 ? missing : null,
                    ApplyMode: run.ApplyMode)));
            return new ReviewCliCaseReport(
                reviewCase.Name, outcome, mustMention, run.ApplyMode,
                Math.Round(run.Duration.TotalSeconds, 1));
        }
        finally
        {
            await suite.ReleaseAsync(workspace, options, CancellationToken.None);
        }
    }
}

#if SECOND_COPY
/// <summary>One case's verdict + mutation check + wall (the grade record's per-case row).</summary>
public sealed record ReviewCliCaseReport(string Name, string Outcome, string MustMention, string ApplyMode, double DurationSeconds);
#endif

/// <summary>One review run's model-level verdict.</summary>
public sealed record ReviewCliAxisResult(
    RunbookOutcomeClass Outcome,
    string ScoreText,
    string Detail,
    string RunSetDir,
    string Topology,
    int RunCount,
    int BlockedCount,
    double? Recall,
    string? GradePath)
{
    public CodedNote? ScoreNote { get; init; }

    public CodedNote? DetailNote { get; init; }

    /// <summary>Projection to the shared result type (shape parity with edit).</summary>
    public AxisRunResult ToAxisResult() =>
        new(ReviewCliAxisRunner.AxisId, Outcome, RunSetDir, ExitCode: null, Detail)
        {
            Topology = Topology,
            ScoreText = ScoreText,
            // ScoreNote is already the complete score-line note; it is passed through unchanged.
            ScoreNote = ScoreNote,
            DetailNote = DetailNote,
        };
}
