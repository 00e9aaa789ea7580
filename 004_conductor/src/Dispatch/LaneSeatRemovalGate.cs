using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The pre-mutation parts of seat removal, decided by the removal-safety
/// evaluator the MCP tool reaches too, so the two entries cannot disagree:
/// the preview states exactly what removal would refuse or warn.
/// <see cref="ConductorError"/> is the code + parameters the refusal reply is
/// rendered from (the caller puts its next-action line under it);
/// <see cref="WarningTexts"/> are the advisory lines. A refused removal has
/// removed nothing.
/// </summary>
public sealed record LaneSeatRemovalGate(
    LaneSeat Seat,
    IReadOnlyList<LaneSeatTreeGate> Measured,
    ConductorError? Refusal,
    IReadOnlyList<CodedText> WarningTexts)
{
    public bool Removable => Refusal is null;

    /// <summary>The rendered warning lines - what both the seat-op output and the MCP preview print.</summary>
    public IReadOnlyList<string> Warnings => WarningTexts.Select(w => w.Text).ToList();
}
