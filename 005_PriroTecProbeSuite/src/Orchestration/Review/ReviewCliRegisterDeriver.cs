/*
 * Turns a run set's stored grade file into one register cell. It rejects the set with named
 * reasons when the file is absent or unreadable, when it is partial or a frontier run, or when
 * rubric or case set differ from the scenario. It then re-scores the stored raw classes under the
 * scenario's current certification.
 */
using System.Text.Json;
using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>
/// Review-CLI kume dizinini (review-cli-grade.json + env.json) register hucresine turetir. Kismi set, frontier
/// referans kosumu ve senaryoyla rubrik/vaka kumesi uyusmayan kume hucre uretmez (neden adlanir). Vakalar
/// guncel kriterle yeniden puanlanir.
/// </summary>
public static class ReviewCliRegisterDeriver
{
    public static DerivedCell? Derive(string runSetDir, ReviewCliScenario scenario, string evidenceRef, out IReadOnlyList<string> notDerived)
    {
        // notDerived is the same list as problems, so reasons added after this assignment still
        // reach the caller. An empty list means a cell was produced.
        var problems = new List<string>();
        notDerived = problems;
        var path = Path.Combine(runSetDir, ReviewCliGradeRecord.FileName);
        // A missing file returns null with a single named reason.
        if (!File.Exists(path)) { problems.Add($"{ReviewCliGradeRecord.FileName} yok"); return null; }
        JsonElement root;
        // Clone detaches the root from the parsed document so it can be used after parsing.
        // Malformed JSON is reported with its parser message rather than thrown.
        try { root = JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone(); }
        catch (JsonException e) { problems.Add($"{ReviewCliGradeRecord.FileName} cozulemedi: {e.Message}"); return null; }

        // Only a JSON true counts. A missing flag, false or the string "true" all read as false.
        if (Bool(root, "partialSet")) problems.Add("KISMI SET -- arastirma kosumu, hucre uretmez");
        if (Bool(root, "frontier")) problems.Add("frontier referans kosumu -- aday hucresi uretmez (R9)");
        // Str gives null for a missing or non-string field, so a set without a rubric mismatches
        // whenever the scenario rubric is non-null, even when it is the empty default.
        if (Str(root, "rubric") != scenario.Rubric) problems.Add($"rubrik uyusmuyor: kume '{Str(root, "rubric")}', senaryo '{scenario.Rubric}'");
        if (Str(root, "caseSetId") != scenario.CaseSetId) problems.Add($"vaka kumesi uyusmuyor: kume '{Str(root, "caseSetId")}', senaryo '{scenario.CaseSetId}'");
        // All four checks run before returning, so every applicable reason is reported together.
        if (problems.Count > 0) return null;

        // Kayitli ham siniflar vaka tablosuna guncel kuralla yeniden dusurulur.
        var rows = root.TryGetProperty("cases", out var cases) && cases.ValueKind == JsonValueKind.Array ? cases.EnumerateArray().ToList() : [];
        // Rebuilds minimal cases, with no diff and the verdict taken from the defective flag, plus
        // reports from the stored rows. A missing name, got, reason or applyMode becomes "", and
        // non-numeric seconds become 0.
        var rollups = ReviewCliScorer.Rollup(
            new ReviewCaseScenario { Cases = [.. rows.Select(c => new ReviewCase(Str(c, "name") ?? "", null, Bool(c, "defective") ? "FAIL" : "PASS"))] },
            [.. rows.Select(c => new ReviewCliCaseReport(Str(c, "name") ?? "", Str(c, "got") ?? "", Str(c, "reason") ?? "", Str(c, "applyMode") ?? "",
                c.TryGetProperty("seconds", out var sec) && sec.ValueKind == JsonValueKind.Number ? sec.GetDouble() : 0))]);
        // RequireCertification throws when the scenario has no certification block, so derivation
        // needs a complete scenario.
        var score = ReviewCliScorer.Score(scenario.Label, rollups, scenario.RequireCertification());
        // A stored record without a model string yields "?" as the cell's model. The case count is
        // the number of rolled-up rows.
        return new DerivedCell(
            Str(root, "model") ?? "?", ReviewCliAxisRunner.AxisId, scenario.Topology, "unknown",
            RegisterOutcomeClasses.From(score.Outcome), score.ScoreText, evidenceRef, runSetDir, rollups.Count,
            score.Detail, 1, null, null, CliEnvironmentRecord.ReadDiskConfigHash(runSetDir),
            CliEnvironmentRecord.ReadEffectiveContextLength(runSetDir), score.ScoreNote, score.DetailNote, RunEvidenceTime.Of(path));
    }

    public static IReadOnlyList<DerivedCell> Reconcile(IReadOnlyList<DerivedCell> perSetCells) => RegisterSetReconciler.Reconcile(perSetCells);

    public static string ToBackfillJson(IReadOnlyList<DerivedCell> cells) =>
        RegisterSetReconciler.ToBackfillJson(cells, "probe-suite dreview-cli-derive (AIT-645 F4)");

    /// <summary>
    /// Returns a value only for a JSON string. Numbers and nulls come back as null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
