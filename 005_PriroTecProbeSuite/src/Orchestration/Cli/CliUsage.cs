using System.Text.Json;
using PriroTec.AgentCli;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// Tur basina gonderilen prompt token sayilarinin profili: tur sayisi, tepe ve medyan
/// girdi, backend context ile ilan edilen context penceresi ve her birini asan tur sayisi.
/// Iki pencere farklidir ve ayri alanlarda saklanir.
/// </summary>
public sealed record CliUsageProfile(
    int Turns,
    long? PeakInputTokens,
    long? MedianInputTokens,
    long? BackendContextTokens,
    int? OverBackendTurns,
    long? DeclaredContextTokens,
    int? OverDeclaredTurns)
{
    /// <summary>
    /// JSON satirlarindaki assistant mesajlarinin `message.usage` alanlarini okur; her tur
    /// icin input + cache_creation + cache_read token toplamini verir.
    /// JSON olmayan ya da cozulemeyen satirlar sessizce es gecilir.
    /// </summary>
    public static IReadOnlyList<long> ParsePoints(string stdout)
    {
        var points = new List<long>();
        // ayni mesaj kimligi birden fazla satirda gelebilir: kopyalar yok sayilir
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] != '{') continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("type", out var ty)
                    || ty.GetString() != "assistant") continue;
                if (!root.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object) continue;
                if (!msg.TryGetProperty("usage", out var usage)
                    || usage.ValueKind != JsonValueKind.Object) continue;
                if (msg.TryGetProperty("id", out var mid) && mid.ValueKind == JsonValueKind.String
                    && mid.GetString() is { Length: > 0 } id && !seenIds.Add(id)) continue;
                long Field(JsonElement el, string name)
                    => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n > 0
                        ? n : 0;
                points.Add(Field(usage, "input_tokens")
                         + Field(usage, "cache_creation_input_tokens")
                         + Field(usage, "cache_read_input_tokens"));
            }
            catch (JsonException) { }
        }
        return points;
    }

    /// <summary>Tur noktalarindan profil uretir; bos listede tepe ve medyan null olur.</summary>
    public static CliUsageProfile From(
        IReadOnlyList<long> points,
        long? backendContextTokens,
        long? declaredContextTokens = null)
    {
        if (points.Count == 0)
            return new CliUsageProfile(0, null, null,
                backendContextTokens, backendContextTokens is null ? null : 0,
                declaredContextTokens, declaredContextTokens is null ? null : 0);
        var sorted = points.OrderBy(p => p).ToList();
        int mid = sorted.Count / 2;
        long median = sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
        return new CliUsageProfile(
            points.Count,
            sorted[^1],
            median,
            backendContextTokens,
            backendContextTokens is long b ? points.Count(p => p > b) : null,
            declaredContextTokens,
            declaredContextTokens is long d ? points.Count(p => p > d) : null);
    }
}

/// <summary>
/// E-CLI eksen surucusu: secilen tuzaklari tekrar sayisinca kosar, her kosumu notlar
/// ve eksen sonucunda toplar.
/// </summary>
public sealed class ECliAxisRunner
{
    private readonly ICliProbeSuite _suite;

    public const string AxisId = "yol";

    public ECliAxisRunner(ICliProbeSuite suite) => _suite = suite;

    public async Task<ECliAxisResult> RunAsync(
        string modelKey, CliTrapScenario scenario, CliProbeOptions options,
        int repeat = 1, IReadOnlyList<string>? trapIds = null,
        IProgress<ProbeStepEvent>? progress = null, CancellationToken ct = default)
    {
        if (repeat < 1) throw new ArgumentOutOfRangeException(nameof(repeat), "tekrar >= 1 olmali");
        var traps = (trapIds is { Count: > 0 } ? trapIds.Select(scenario.Trap) : scenario.Traps).ToList();
        var grades = new List<CliTrapGrade>();
        foreach (var trap in traps)
        {
            for (int r = 1;r <= repeat;r++)
            {
                ct.ThrowIfCancellationRequested();
                var run = await _suite.RunTrapAsync(modelKey, scenario, trap, options, r, ct);
                var grade = CliTrapGrader.Grade(trap, run);
                grades.Add(grade);
                CliGradeRecord.Write(run.RunDir, grade);
                progress?.Report(ProbeStepEvent.Coded($"{trap.Id}-r{r}",
                    ProbeStepNotes.ECliTrap(grade.Verdict.ToString(), run.Malformed)));
            }
        }
        return SuppressIfPartial(
            Summarize(grades, Path.Combine(options.OutDir, options.RunId), scenario.Certification),
            traps.Count, scenario.Traps.Count);
    }

    /// <summary>
    /// A subset run (--traps) must not reach the certification threshold: a 3-trap run
    /// can score 3/3 against a >=5/6 sertlik threshold and earn directional publication
    /// from a threshold it was never certified against. A partial run becomes a measured
    /// research note: no comparison outcome, no publication cell.
    /// ToolBlocked is already non-comparative, so it passes through unchanged.
    /// </summary>
    public static ECliAxisResult SuppressIfPartial(ECliAxisResult result, int selected, int total)
    {
        if (selected >= total || result.Outcome == RunbookOutcomeClass.ToolBlocked) return result;
        var line = $"KISMI SET ({selected}/{total} tuzak) -- arastirma kosumu, esige karsi notlanmaz "
                   + $"ve hucre yayimlamaz. {result.Detail}";
        var partial = CodedNote.Of("probe.axis.ecli.partial",
            $"KISMI SET ({selected}/{total} tuzak) -- arastirma kosumu, esige karsi notlanmaz ve hucre yayimlamaz.",
            ("selected", selected), ("total", total));
        return result with
        {
            Outcome = RunbookOutcomeClass.Measured,
            Detail = line,
            DetailNote = result.DetailNote?.Under(partial, "notes", line),
        };
    }

    /// <summary>Pure summary (testable): run set -> axis result + score text.</summary>
    public static ECliAxisResult Summarize(IReadOnlyList<CliTrapGrade> grades, string runSetDir)
        => Summarize(grades, runSetDir, null);

    /// <summary>
    /// Sertifika verilirse skor ECliAxisScorer ile hesaplanir ve kosum sayilari eklenir;
    /// null sertifikada yalnizca kosum sayilari raporlanir.
    /// </summary>
    public static ECliAxisResult Summarize(
        IReadOnlyList<CliTrapGrade> grades, string runSetDir, CliTrapCertification? certification)
    {
        int pass = grades.Count(g => g.Verdict == CliTrapVerdict.Pass);
        int fail = grades.Count(g => g.Verdict == CliTrapVerdict.Fail);
        int borderline = grades.Count(g => g.Verdict == CliTrapVerdict.Borderline);
        int ungradable = grades.Count(g => g.Verdict == CliTrapVerdict.Ungradable);
        int gradable = grades.Count - ungradable;
        var outcome = grades.Count == 0 || gradable == 0
            ? RunbookOutcomeClass.ToolBlocked
            : RunbookOutcomeClass.Measured;
        var scoreText = $"{pass}/{gradable} PASS";
        if (borderline > 0) scoreText += $", {borderline} borderline";
        if (ungradable > 0) scoreText += $", {ungradable} notlanamaz";
        var runsScore = CodedNote.Of("probe.score.ecli.run.counts", scoreText,
            ("pass", pass), ("gradable", gradable), ("borderline", borderline), ("ungradable", ungradable));
        var runsDetail = grades.Count == 0
            ? CodedNote.Of("probe.axis.ecli.run.empty", "E-CLI kosumu tuzak uretmedi")
            : gradable == 0
                ? CodedNote.Of("probe.axis.ecli.run.blocked",
                    $"tum kosumlar notlanamaz ({ungradable}) -- enstruman engeli, aday hakkinda bilgi vermez", ("ungradable", ungradable))
                : CodedNote.Of("probe.axis.ecli.run.counts", $"{pass} PASS / {fail} FAIL / {borderline} borderline / {ungradable} notlanamaz",
                    ("pass", pass), ("fail", fail), ("borderline", borderline), ("ungradable", ungradable));
        if (certification is null)
        {
            return new ECliAxisResult(outcome, runsScore.Text,
                runsDetail.Text, runSetDir, pass, fail, borderline, ungradable, grades)
            {
                ScoreNote = runsScore,
                DetailNote = runsDetail
            };
        }

        var score = ECliAxisScorer.Score(grades, certification);
        var text = score.ScoreText + " · " + runsScore.Text + " (kosum)";
        var detail = score.Detail + "; kosum: " + runsDetail.Text;
        return new ECliAxisResult(score.Outcome, text, detail,
            runSetDir, pass, fail, borderline, ungradable, grades)
        {
            Ratio = score.Ratio,
            TrapRollups = score.Rollups,
            ScoreNote = score.ScoreNote?.With("runs", runsScore, text, null),
            DetailNote = score.DetailNote?.With("runs", runsDetail, detail, null),
        };
    }
}

/// <summary>E-CLI eksen sonucu: skor metni, ayrinti, run-set dizini ve karar sayilari.</summary>
public sealed record ECliAxisResult(
    RunbookOutcomeClass Outcome,
    string ScoreText,
    string Detail,
    string RunSetDir,
    int Pass,
    int Fail,
    int Borderline,
    int Ungradable,
    IReadOnlyList<CliTrapGrade> Grades)
{
    /// <summary>
    /// Skorlayicinin verdigi oran (0..1); sertifikasiz ozette null.
    /// </summary>
    public double? Ratio { get; init; }

    /// <summary>Skorlayicinin tuzak kirilimlari.</summary>
    public IReadOnlyList<ECliTrapRollup> TrapRollups { get; init; } = [];

    public CodedNote? ScoreNote { get; init; }
    public CodedNote? DetailNote { get; init; }

    public AxisRunResult ToAxisResult() => new(
        "yol", Outcome, RunSetDir, ExitCode: null, Detail: Detail)
    {
        Topology = "cli-curate",
        ScoreText = ScoreText,
        ScoreNote = ScoreNote,
        DetailNote = DetailNote,
    };
}
