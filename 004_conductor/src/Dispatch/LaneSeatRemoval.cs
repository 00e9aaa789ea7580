using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Outcome of tearing down a lane's seats — §8.6's lane-scoped removal. One
/// <see cref="LaneTreeRemoval"/> per tree the lane holds, however many seats it had in each: its
/// branch nodes and (unless the teardown settings keep them) its plan and features folders are
/// torn down once for the whole set. Detached branch clones and the plan-review checkout are each
/// their own tree, the same as ever. <see cref="LaneRemovalReport"/> mirrors
/// <see cref="WorkerRemovalReport"/> — <see cref="WarningTexts"/> is the full fidelity, carrying
/// each degradation's stable FM-code (DDR-077γ), and <see cref="Warnings"/> a translated view for
/// plain renderers; <c>WorkerRemovalReport</c> keeps the same two-member shape so the two stay
/// parallel.</summary>
public sealed record LaneSeatRemoval(string Project, string Lane, IReadOnlyList<LaneTreeRemoval> Trees, IReadOnlyList<CodedText> WarningTexts)
{
    /// <summary>The degradations' rendered text, translated by the caller — plain reading.</summary>
    public IReadOnlyList<string> Warnings => WarningTexts.Select(w => w.Text).ToList();
}
