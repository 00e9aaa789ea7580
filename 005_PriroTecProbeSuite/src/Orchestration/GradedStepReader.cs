using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Reads the per-step grades a run already wrote to disk and projects them into
/// <see cref="GradedStep"/> rows. It never re-grades: unreadable or missing files yield no rows.
/// </summary>
public static class GradedStepReader
{
    public const string ReviewGradeFileName = "review-cli-grade.json";
    public const string PathGradeFileName = "grade.json";
    public const string PathRunFileName = "run.json";

    /// <summary>One row per graded review case in the set's review grade file.</summary>
    public static IReadOnlyList<GradedStep> ReadReviewSet(string runSetDir)
    {
        var path = Path.Combine(runSetDir, ReviewGradeFileName);
        if (!File.Exists(path))
        {
            return Array.Empty<GradedStep>();
        }

        JsonElement root;
        try
        {
            root = JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return Array.Empty<GradedStep>();
        }

        if (!root.TryGetProperty("cases", out var cases) || cases.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<GradedStep>();
        }

        var steps = new List<GradedStep>();
        foreach (var item in cases.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var name = Str(item, "name");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var ungradableReason = Str(item, "ungradableReason");
            var reason = ungradableReason is { Length: > 0 } ? ungradableReason : Str(item, "reason");
            steps.Add(new GradedStep(
                name,
                1,
                Bool(item, "defective") ? "FAIL" : "PASS",
                Str(item, "got"),
                Str(item, "outcome"),
                Empty(reason),
                Num(item, "seconds"),
                name));
        }

        return steps;
    }

    /// <summary>One row per graded dispatch task in the set's grade file.</summary>
    public static IReadOnlyList<GradedStep> ReadDispatchSet(string runSetDir)
    {
        var path = Path.Combine(runSetDir, PathGradeFileName);
        if (!File.Exists(path))
        {
            return Array.Empty<GradedStep>();
        }

        JsonElement root;
        try
        {
            root = JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return Array.Empty<GradedStep>();
        }

        if (!root.TryGetProperty("tasks", out var tasks) || tasks.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<GradedStep>();
        }

        var steps = new List<GradedStep>();
        foreach (var task in tasks.EnumerateArray())
        {
            if (task.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var taskId = Str(task, "taskId");
            if (string.IsNullOrWhiteSpace(taskId))
            {
                continue;
            }

            var ungradable = !task.TryGetProperty("selection", out var selection)
                || selection.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
            var got = ungradable ? null : SelectionPattern(selection);
            var passed = Bool(task, "passed");
            var reason = task.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array
                ? string.Join(" · ", notes.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()))
                : "";
            var escalate = Str(task, "escalate");
            if (!string.IsNullOrEmpty(escalate) && escalate != "None")
            {
                reason = string.IsNullOrWhiteSpace(reason)
                    ? "escalate " + escalate
                    : "escalate " + escalate + " · " + reason;
            }

            steps.Add(new GradedStep(
                taskId,
                1,
                Str(task, "expectedPattern"),
                got,
                ungradable ? "Ungradable" : passed ? "Pass" : "Fail",
                Empty(reason),
                null,
                PathGradeFileName));
        }

        return steps;
    }

    private static string? SelectionPattern(JsonElement selection)
    {
        if (selection.ValueKind == JsonValueKind.Object)
        {
            return Str(selection, "pattern");
        }

        if (selection.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = selection.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? Str(doc.RootElement, "pattern") : text;
        }
        catch (JsonException)
        {
            return text;
        }
    }

    /// <summary>One row per run directory under the set that holds a grade file with a trap id.</summary>
    public static IReadOnlyList<GradedStep> ReadPathSet(string runSetDir)
    {
        if (!Directory.Exists(runSetDir))
        {
            return Array.Empty<GradedStep>();
        }

        var steps = new List<GradedStep>();
        foreach (var runDir in Directory.EnumerateDirectories(runSetDir).OrderBy(d => d, StringComparer.Ordinal))
        {
            var gradePath = Path.Combine(runDir, PathGradeFileName);
            if (!File.Exists(gradePath))
            {
                continue;
            }

            JsonElement grade;
            try
            {
                grade = JsonDocument.Parse(File.ReadAllText(gradePath)).RootElement.Clone();
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                continue;
            }

            var trapId = Str(grade, "trapId");
            if (string.IsNullOrWhiteSpace(trapId))
            {
                continue;
            }

            var repeat = Num(grade, "repeat") is { } repeatValue ? (int)repeatValue : 1;
            var reasons = grade.TryGetProperty("reasons", out var reasonArray) && reasonArray.ValueKind == JsonValueKind.Array
                ? reasonArray.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!)
                    .ToList()
                : new List<string>();
            var reason = string.Join(" · ", reasons);
            var parts = ReasonParts(grade, reasons);
            if (Bool(grade, "weakSignal"))
            {
                reason = string.IsNullOrWhiteSpace(reason) ? "zayif sinyal" : "zayif sinyal · " + reason;
                parts.Insert(0, new CodedNotePart(
                    "reasons",
                    null,
                    "probe.grade.weak.signal",
                    new Dictionary<string, object>(),
                    "zayif sinyal"));
            }

            steps.Add(new GradedStep(
                trapId,
                repeat,
                "PASS",
                Str(grade, "verdict"),
                Str(grade, "verdict"),
                Empty(reason),
                ReadDuration(runDir),
                Path.GetFileName(runDir))
            {
                ReasonParts = parts.Count == 0 ? null : parts,
            });
        }

        return steps;
    }

    private static double? ReadDuration(string runDir)
    {
        var path = Path.Combine(runDir, PathRunFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return Num(JsonDocument.Parse(File.ReadAllText(path)).RootElement, "durationSeconds");
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The coded notes the grade stored beside its reasons when they line up one-to-one;
    /// otherwise each reason text wrapped as a plain text token.
    /// </summary>
    private static List<CodedNotePart> ReasonParts(JsonElement root, IReadOnlyList<string> texts)
    {
        var notes = root.TryGetProperty("reasonNotes", out var reasonNotes) && reasonNotes.ValueKind == JsonValueKind.Array
            ? reasonNotes.EnumerateArray().Select(CodedNoteJson.Read).ToList()
            : null;
        if (notes is not null && notes.Count == texts.Count && notes.All(n => n is not null))
        {
            return notes.Select(n => new CodedNotePart("reasons", null, n!.Code, n.Params, n.Text)).ToList();
        }

        return texts.Select(text => new CodedNotePart(
            "reasons",
            null,
            "probe.grade.text",
            new Dictionary<string, object>(StringComparer.Ordinal) { ["reason"] = text },
            text)).ToList();
    }

    private static string Str(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static double? Num(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return value.GetDouble();
    }

    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>
/// A run's own per-step grades (noise-2 §10) projected into the comparison's one step
/// shape — NO new vocabulary: the run's own Expected / Got / Outcome / Reason words.
/// The report reads the grade the RUN recorded, never recomputes one (§10.4):
/// re-grading a real run is a separate, opt-in action, not this read.
/// </summary>
public sealed record GradedStep(
    string StepId,
    int Repeat,
    string? Expected,
    string? Got,
    string? Outcome,
    string? Reason,
    double? Seconds,
    string EvidenceSubPath)
{
    /// <summary>
    /// Structured form of <see cref="Reason"/> — a sibling, parallel to it (codedness.md):
    /// the transform path no longer reroutes through <see cref="Reason"/>'s ここが変わる
    /// helpers (promotion-005 defect 2), which read its one-string surface and wedged the
    /// grade's 読んだ screens onto a table row. Store entries are code+params tokens
    /// (codedness.md §1.4·§1.5, the evidence bundle's storage form); <see cref="Reason"/>
    /// stays the prose the graders already rendered, left exactly as-is for the non-transform
    /// readers and the delta report.
    /// </summary>
    public IReadOnlyList<CodedNotePart>? ReasonParts { get; init; }
}
