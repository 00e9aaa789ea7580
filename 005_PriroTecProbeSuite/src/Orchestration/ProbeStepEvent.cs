using PriroTec.ProbeSuite.Orchestration.Presentation;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// A per-step progress notification a probe runner decorates onto its existing <c>Progress</c>
/// callback (<c>IProgress&lt;string&gt;</c>) rather than adding a parameter: <see cref="Step"/> is a
/// stable <c>probe.step.*</c> code a renderer picks a <c>stepStyle</c> family and an icon from; <see cref="Message"/> is the same
/// human line as always; <see cref="Detail"/> is the
/// step's structured data <b>when a live consumer asked for it</b> — <c>null</c> otherwise, so a runner
/// whose users have nothing to listen to builds no key/value bag.
/// </summary>
public sealed record ProbeStepEvent(string Step, string Message, ProbeStepDetail? Detail = null)
{
    /// <summary>
    /// The step as a coded note, when its message has a stable code and parameters.
    /// Absent on a step that still arrives as a bare message. The code is there so a catalogue can
    /// re-render the step; <see cref="Message"/> remains the fallback when the catalogue has nothing
    /// for the note's code.
    /// </summary>
    public CodedNote? Note { get; init; }

    /// <summary>
    /// A step whose user-facing message carries its code — it renders with a live catalogue,
    /// and still reads on its own.
    /// </summary>
    public static ProbeStepEvent Coded(string step, CodedNote note, ProbeStepDetail? detail = null) =>
        new(step, note.Text, detail) { Note = note };

}
