/*
 * Serializes one run set's identity, score and per-case rows into a single indented JSON file in
 * the run-set directory, and returns its path. Case rows follow the scorer's cases and are joined
 * by name with the raw reports for reason, apply mode and seconds.
 */
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// Kume dizinine <c>review-cli-grade.json</c>: kume kimligi (senaryo, rubrik, vaka kumesi, taban), sonuc ve vaka
/// satirlari. Turetim (dreview-cli-derive) ve GradedStepReader bu dosyayi okur.
/// </summary>
public static class ReviewCliGradeRecord
{
    /// <summary>
    /// Shares the constant with GradedStepReader, so the reader and the writer always agree on the
    /// file name.
    /// </summary>
    public const string FileName = GradedStepReader.ReviewGradeFileName;

    public static string Write(ReviewCliProbeOptions options, ReviewCliScenario scenario, string modelKey, string baselineRef,
        string baselineSha, bool partial, ReviewAxisScorer.Result score, IReadOnlyList<ReviewCliCaseReport> reports, DateTimeOffset completedUtc)
    {
        // The directory is created first so that the write below cannot fail on a missing run-set
        // folder.
        Directory.CreateDirectory(options.RunSetDir);
        // The summed case seconds feed both durationSeconds and startedUtc. For example, reports
        // of 12.5 s and 7.5 s give 20, and startedUtc is set 20 s before completedUtc.
        var seconds = reports.Sum(r => r.Seconds);
        // Report names must be unique ignoring case, or ToDictionary throws. A scored case with no
        // matching report writes null reason, applyMode and seconds.
        var byName = reports.ToDictionary(r => r.CaseName, StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(options.RunSetDir, FileName);
        // WriteAllText replaces any earlier grade file in the same run set.
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            scenarioId = scenario.ScenarioId,
            rubric = scenario.Rubric,
            caseSetId = scenario.CaseSetId,
            criterionVersion = scenario.Certification?.CriterionVersion,
            model = modelKey,
            arm = options.Arm,
            frontier = options.Frontier,
            note = options.Note,
            baselineRef,
            baselineSha,
            partialSet = partial,
            startedUtc = completedUtc.AddSeconds(-seconds),
            durationSeconds = seconds,
            outcome = score.Outcome.ToString(),
            scoreText = score.ScoreText,
            detail = score.Detail,
            recall = score.Recall,
            scoreNote = CodedNoteJson.ToJson(score.ScoreNote),
            detailNote = CodedNoteJson.ToJson(score.DetailNote),
            cases = score.Cases.Select(c => new
            {
                name = c.Name,
                defective = c.Defective,
                got = c.RawClass,
                outcome = c.Outcome.ToString(),
                ungradableReason = c.UngradableReason,
                reason = byName.GetValueOrDefault(c.Name)?.Reason,
                applyMode = byName.GetValueOrDefault(c.Name)?.ApplyMode,
                seconds = byName.GetValueOrDefault(c.Name)?.Seconds,
            }),
        }, new JsonSerializerOptions { WriteIndented = true }));
        // Returns the written file's path to the caller.
        return path;
    }
}
