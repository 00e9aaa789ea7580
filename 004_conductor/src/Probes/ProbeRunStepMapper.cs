using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Lifts one Probe run set (review/path/dispatch, host-read layout) into per-step records. The axis is canonical ("kabiliyet/review", "yol", "kabiliyet/dispatch"); each maps to its set reader. Nothing parsed beyond the standard set — truthless steps are the readers' business.
/// </summary>
public static class ProbeRunStepMapper
{
    public static IReadOnlyList<ProbeRunStepRecord> FromRunSet(
        string axis, string runSetDir, string runId, DateTimeOffset at)
    {
        string canonical = MeasurementAxisIds.Normalize(axis);
        var steps = canonical switch
        {
            "kabiliyet/review" => GradedStepReader.ReadReviewSet(runSetDir),
            "yol" => GradedStepReader.ReadPathSet(runSetDir),
            "kabiliyet/dispatch" => GradedStepReader.ReadDispatchSet(runSetDir),
            _ => [],
        };
        string setLabel = SetLabelOf(runSetDir);
        return [.. steps.Select(s => new ProbeRunStepRecord(setLabel, canonical, s.StepId, s.Repeat, runId,
            s.Expected, s.Got, s.Outcome, s.Reason, s.Seconds, s.EvidenceSubPath, at)
            {
                ReasonParts = ProbeNotes.Parts(s.ReasonParts),
            })];
    }

    /// <summary>The set directory's leaf name — the stable per-set join key.</summary>
    public static string SetLabelOf(string runSetDir)
        => Path.GetFileName(runSetDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
}
