using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Stable machine codes for a probe run's terminal errors and abandonment
/// reasons — what the UI branches on, never prose. The prose stays in the
/// record's <c>error</c> text for display.
/// </summary>
public static class ProbeRunErrorCodes
{
    /// <summary>Abandoned by a restart while mid-flight.</summary>
    public const string AbandonedRunning = "probe.run.abandoned.running";

    /// <summary>Abandoned by a restart while queued.</summary>
    public const string AbandonedQueued = "probe.run.abandoned.queued";

    /// <summary>Abandoned by a restart in any other non-terminal status.</summary>
    public const string AbandonedOther = "probe.run.abandoned.other";

    /// <summary>The operator stopped the conductor mid-run.</summary>
    public const string ShutdownCancelled = "probe.run.shutdown.cancelled";

    /// <summary>The runner's pre-execution setup failed.</summary>
    public const string StartFailed = "probe.run.start.failed";

    /// <summary>The run execution threw an unexpected error.</summary>
    public const string Failed = "probe.run.failed";

    /// <summary>A chain's next runbook could not be admitted.</summary>
    public const string CampaignHandoffFailed = "probe.campaign.advance.failed";

    /// <summary>The GPU wait timed out.</summary>
    public const string CampaignGpuWaitTimeout = "probe.campaign.gpu.wait.timeout";

    /// <summary>
    /// Carries an exception's own coded identity when it has one, else the
    /// generic <see cref="Failed"/> slot with the exception's type and
    /// message as params.
    /// </summary>
    public static CodedText FromException(Exception ex)
    {
        var coded = CodedError.FromTyped(ex);
        return coded is null
            ? CodedText.Of(Failed, ex.Message, [("type", ex.GetType().Name), ("error", ex.Message)])
            : new CodedText(coded.Code, coded.Params, ex.Message);
    }

    /// <summary>Every code above.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        AbandonedRunning, AbandonedQueued, AbandonedOther, ShutdownCancelled,
        StartFailed, Failed, CampaignHandoffFailed, CampaignGpuWaitTimeout,
    ];
}

/// <summary>
/// Stable codes for an orchestration result's warnings — each becomes a
/// coded <c>warnings[]</c> entry next to its free text.
/// </summary>
public static class ProbeRunWarningCodes
{
    /// <summary>The slot that coded warning parts are filed under.</summary>
    public const string Slot = "warnings";

    /// <summary>An axis is missing.</summary>
    public const string AxisMissing = "probe.run.warning.axis.missing";

    /// <summary>A progress row could not be written; the run continues.</summary>
    public const string StepsWriteFailed = "probe.run.warning.steps.write.failed";

    /// <summary>A register archive attempt failed.</summary>
    public const string RegisterWriteFailed = "probe.run.warning.register.write.failed";

    /// <summary>GPU slot occupied.</summary>
    public const string GpuBusy = "probe.run.warning.gpu.busy";

    /// <summary>Best-effort unload failed.</summary>
    public const string UnloadFailed = "probe.run.warning.unload.failed";

    /// <summary>A reasoning value could not be pinned.</summary>
    public const string ReasoningUnpinned = "probe.run.warning.reasoning.unpinned";

    /// <summary>The review note for an unpinned reasoning value.</summary>
    public const string ReasoningUnpinnedReview = "probe.run.warning.reasoning.unpinned.review";

    /// <summary>Only a single set ran.</summary>
    public const string SingleSet = "probe.run.warning.single.set";

    /// <summary>A declared-context warning.</summary>
    public const string DeclaredContext = "probe.run.warning.declared.context";

    /// <summary>Passthrough for the orchestration's own uncoded prose.</summary>
    public const string Suite = "probe.run.warning.suite";

    /// <summary>A <see cref="CodedText"/> as the passthrough shape.</summary>
    public static CodedText SuiteText(string warning) =>
        CodedText.Of(Suite, warning, [("warning", warning)]);

    /// <summary>
    /// Lifts a <see cref="CodedText"/> into an orchestration
    /// <see cref="CodedNote"/>.
    /// </summary>
    public static CodedNote Note(CodedText text) =>
        new(text.Code, text.Params, text.Text);

    /// <summary>
    /// One <see cref="Slot"/> part carrying this coded warning.
    /// </summary>
    public static CodedPart Part(CodedNote note) =>
        new(Slot, null, note.Code, note.Params, note.Text);

    /// <summary>
    /// The orchestration outcome's coded warning parts: its
    /// <c>WarningNotes</c>, lifted into slot shape. An outcome whose notes
    /// are missing or out of step with its warnings falls back to the
    /// uncoded text passthrough — no silent loss.
    /// </summary>
    public static IReadOnlyList<CodedPart> PartsOf(RunbookOrchestrationResult result)
    {
        var notes = result.WarningNotes;
        if (notes is null || notes.Count != result.Warnings.Count)
            return result.Warnings.Select(w => SuiteText(w).Part(Slot, null)).ToList();
        return notes.Select(Part).ToList();
    }

    /// <summary>Every code above except the slot.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        AxisMissing, StepsWriteFailed, RegisterWriteFailed, GpuBusy, UnloadFailed,
        ReasoningUnpinned, ReasoningUnpinnedReview, SingleSet, DeclaredContext, Suite,
    ];
}

/// <summary>
/// The run-result warning accumulator: <see cref="Add"/> records a coded
/// warning, and the list keeps newline-joinable <see cref="Texts"/> and
/// ordered <see cref="Notes"/> in step.
/// </summary>
public sealed class ProbeRunWarningList
{
    /// <summary>The newline-joinable text twin, ordered with notes.</summary>
    public List<string> Texts { get; } = [];

    /// <summary>Records one coded warning: text and note together.</summary>
    public void Add(CodedText warning)
    {
        Sync();
        Texts.Add(warning.Text);
        notes.Add(ProbeRunWarningCodes.Note(warning));
    }

    /// <summary>The notes, ordered with the texts — uncoded twins are built on
    /// access for any text added directly to <see cref="Texts"/>.</summary>
    public IReadOnlyList<CodedNote> Notes
    {
        get
        {
            Sync();
            return notes.ToList();
        }
    }

    private void Sync()
    {
        for (var i = notes.Count; i < Texts.Count; i++)
            notes.Add(ProbeRunWarningCodes.Note(ProbeRunWarningCodes.SuiteText(Texts[i])));
    }

    private readonly List<CodedNote> notes = [];
}

/// <summary>
/// Stable codes for the probe runners' progress-stream events.
/// </summary>
public static class ProbeEventCodes
{
    /// <summary>Terminal event persistence failed.</summary>
    public const string PersistFailed = "probe.run.persist.failed";

    /// <summary>Terminal event persistence cancelled.</summary>
    public const string PersistCancelled = "probe.run.persist.cancelled";

    /// <summary>The warnings-progress event.</summary>
    public const string PersistWarnings = "probe.run.persist.warnings";

    /// <summary>Every code above.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        PersistFailed, PersistCancelled, PersistWarnings,
    ];
}
