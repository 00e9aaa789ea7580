using PriroTec.Conductor.Errors;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Abbildung zwischen den kodierten Notizen der Probe-Suite und den Conductor-Typen:
/// Code, Parameter und Slots werden unveraendert uebernommen.
/// </summary>
public static class ProbeNotes
{
    public static CodedText? Text(CodedNote? note)
        => note is null ? null : new CodedText(note.Code, note.Params, note.Text);

    public static IReadOnlyList<CodedPart>? Parts(CodedNote? note)
        => note is null ? null : note.Parts.Select(p => new CodedPart(
            p.Slot, p.Subject, p.Code, p.Params, p.Text)).ToList();

    public static IReadOnlyList<CodedPart>? Parts(IReadOnlyList<CodedNotePart>? parts)
        => parts is null ? null : parts.Select(p => new CodedPart(
            p.Slot, p.Subject, p.Code, p.Params, p.Text)).ToList();

    public static CodedNote Note(CodedText text)
        => new(text.Code, text.Params, text.Text);
}
