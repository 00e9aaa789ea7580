namespace PriroTec.Conductor.Probes;

/// <summary>
/// What a Probe measures and the criterion it reports against — the bundled scenario data, answering "what is this test, and why did it land on this value?".
/// </summary>
public sealed record ProbeScenarioView(
    /// <summary>Whether an active Run's scenario had to be withheld (redacted mode). When set, the ground truth keyed fields below (expected verdicts, must-mention lists, notes, dispatch patterns, the traps' expected signals/files) are null per field — their mere presence would answer the review/path cases mid-answer. The tools themselves (`ToolSurface`) stay: they are not the judged answer.</summary>
    bool GroundTruthRedacted,
    /// <summary>Operator-facing explanation when `GroundTruthRedacted` is set — the shared redacted message.</summary>
    string? RedactionReason,
    /// <summary>The review axis's scenario.</summary>
    ReviewScenarioView? Review,
    /// <summary>The path axis's scenario.</summary>
    PathScenarioView? Path,
    /// <summary>The dispatch axis's scenario.</summary>
    DispatchScenarioView? Dispatch,
    /// <summary>The code axis's certified task scenario.</summary>
    CodeScenarioView? Code,
    /// <summary>Stable key of the redacted-mode message (RedactionReasonParams alongside, {count}).</summary>
    string? RedactionReasonCode = null,
    IReadOnlyDictionary<string, object?>? RedactionReasonParams = null);
