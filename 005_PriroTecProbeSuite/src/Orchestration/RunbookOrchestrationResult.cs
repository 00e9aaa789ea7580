/*
 * Holds the outcome of an orchestration run and builds coded notes, each a code with named
 * parameters and text. Combining notes copies a sub-note into a flat parts list on the main note,
 * followed by that sub-note's own parts, so nesting is flattened. Every combining step returns a
 * new record.
 */
using PriroTec.ProbeSuite.Discipline;

namespace PriroTec.ProbeSuite.Orchestration;

public sealed record RunbookOrchestrationResult(
    string ModelKey,
    IReadOnlyList<AxisRunResult> Axes,
    string LoadInstanceId,
    IReadOnlyDictionary<string, string> EffectiveConfig,
    LoadConfigSummary DiskConfig,
    IReadOnlyList<string> Warnings,
    bool GpuIdleAtStart,
    int UnloadedCount)
{
    /// <summary>
    /// The first axis with this exact id, or null when no axis has it.
    /// </summary>
    public AxisRunResult? AxisE => Axes.FirstOrDefault(a => a.AxisId == "girdi/disiplin");
    public IReadOnlyList<CodedNote> WarningNotes { get; init; } = Array.Empty<CodedNote>();
}

public sealed record CodedNote(
    string Code,
    IReadOnlyDictionary<string, object?> Params,
    string Text)
{
    public IReadOnlyList<CodedNotePart> Parts { get; init; } = Array.Empty<CodedNotePart>();

    public static CodedNote Of(string code, string text, params (string Name, object? Value)[] parameters)
    {
        // Ordinal keys, so names differ by case; a repeated name makes Add throw.
        var param = new Dictionary<string, object?>(parameters.Length, StringComparer.Ordinal);
        foreach ((string name, object? value) in parameters)
        {
            param.Add(name, value);
        }

        return new CodedNote(code, param, text);
    }

    /// <summary>
    /// Keeps this note's code and params, replaces the text, then appends one part for the given
    /// note followed by all of its parts.
    /// </summary>
    public CodedNote With(string slot, CodedNote part, string text, string? subject = null)
    {
        return this with
        {
            Text = text,
            Parts = Parts.Concat(new[] { new CodedNotePart(slot, subject, part.Code, part.Params, part.Text) })
                .Concat(part.Parts).ToArray()
        };
    }

    /// <summary>
    /// Attaches this note as a part of main.
    /// </summary>
    public CodedNote Under(CodedNote main, string slot, string text) =>
        main.With(slot, this, text);

    public static CodedNote Compose(string text, CodedNote main, params (string Slot, CodedNote Part)[] parts)
    {
        CodedNote note = main with { Text = text };
        foreach ((string slot, CodedNote part) in parts)
        {
            // Null parts are skipped.
            if (part is not null)
            {
                note = note.With(slot, part, text);
            }
        }

        return note;
    }
}

public sealed record CodedNotePart(
    string Slot,
    string? Subject,
    string Code,
    IReadOnlyDictionary<string, object?> Params,
    string Text);
