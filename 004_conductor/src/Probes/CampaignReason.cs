/*
 * Builds a campaign's coded reason from a main coded text and a list of coded parts, and turns it
 * into a single display string. Parts carry a slot name, and Text renders only the parts in the
 * notes slot. Parts in other slots, such as those that Group files under the groups or published
 * slots, stay in Notes without showing in the string. Of turns a null part list into an empty one.
 * With returns a copy that has the given texts appended as notes-slot parts. CampaignReasonCodes
 * holds the campaign reason codes, the slot names and the note codes, and each of its All lists
 * enumerates its code constants once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// A campaign's coded reason: the main text plus its coded parts. Only parts in the
/// <see cref="CampaignReasonCodes.NotesSlot"/> slot are appended to <see cref="Text"/>.
/// </summary>
public sealed record CampaignReason(CodedText Main, IReadOnlyList<CodedPart> Notes)
{
    /// <summary>The main text followed by every note's text, space-separated.</summary>
    public string Text
    {
        // Text is recomputed on every read from the current Notes, so a copy made by With renders
        // its appended notes without any cached state.
        get
        {
            // Notes keep their list order. For example, a main text "Canary stopped" with notes
            // "stale" and "unmeasured" and one groups part gives "Canary stopped stale
            // unmeasured".
            var notes = Notes
                .Where(n => n.Slot == CampaignReasonCodes.NotesSlot)
                .Select(n => n.Text)
                .ToList();
            // With no notes-slot parts, the main text is returned unchanged and has no trailing
            // space.
            if (notes is null || notes.Count <= 0)
            {
                return Main.Text;
            }

            // A single space separates the main text from the first note and each note from the
            // next.
            return Main.Text + " " + string.Join(" ", notes);
        }
    }

    /// <summary>A reason with the given parts, or none.</summary>
    public static CampaignReason Of(CodedText main, IReadOnlyList<CodedPart>? inner = null) =>
        new(main, inner ?? Array.Empty<CodedPart>());

    /// <summary>This reason with the given texts appended as notes.</summary>
    public CampaignReason With(IEnumerable<CodedText> notes) =>
        this with { Notes = [.. Notes, .. notes.Select(n => n.Part(CampaignReasonCodes.NotesSlot, null))] };
}

/// <summary>The campaign reason codes and the slots their parts are filed under.</summary>
public static class CampaignReasonCodes
{
    /// <summary>
    /// With writes notes under this slot and Text reads from it, so the two always agree on which
    /// parts are rendered.
    /// </summary>
    public const string NotesSlot = "notes";
    /// <summary>
    /// Each reason code shares the probe.campaign prefix and is listed once in All below.
    /// </summary>
    public const string StepBroken = "probe.campaign.step.broken";
    public const string PlanEmpty = "probe.campaign.plan.empty";
    public const string CanaryStopped = "probe.campaign.canary.stopped";
    public const string CanaryBorderline = "probe.campaign.canary.borderline";
    public const string CanaryOnlyCompleted = "probe.campaign.canary.only.completed";
    public const string AwaitingPublish = "probe.campaign.awaiting.publish";
    public const string AwaitingPublishNone = "probe.campaign.awaiting.publish.none";
    public const string TraceMismatchHash = "probe.campaign.trace.mismatch.hash";
    public const string TraceMismatchWindow = "probe.campaign.trace.mismatch.window";
    public const string ShutdownInterrupted = "probe.campaign.shutdown.interrupted";
    public const string BoundaryInterrupted = "probe.campaign.boundary.interrupted";
    public const string AdvanceFailed = "probe.campaign.advance.failed";
    public const string GpuWaitTimeout = "probe.campaign.gpu.wait.timeout";
    public const string OperatorStopped = "probe.campaign.operator.stopped";
    public const string OperatorContinued = "probe.campaign.operator.continued";
    public const string PublishStoppedNone = "probe.campaign.publish.stopped.none";
    public const string PublishStoppedPartial = "probe.campaign.publish.stopped.partial";
    public const string PublishApproved = "probe.campaign.publish.approved";
    /// <summary>
    /// GroupsSlot and PublishedSlot are slot names rather than reason codes, so All leaves them
    /// out, as it does NotesSlot.
    /// </summary>
    public const string GroupsSlot = "groups";
    public const string PublishedSlot = "published";
    /// <summary>
    /// Every part that Group makes uses this code, with the axis and count as named values. The
    /// axis is passed as the second Part argument, where With passes null.
    /// </summary>
    public const string AxisGroup = "probe.campaign.axis.group";

    /// <summary>One axis group part, filed under <paramref name="slot"/> for that axis.</summary>
    public static CodedPart Group(string slot, string axis, int count, string text) =>
        CodedText.Of(AxisGroup, text, ("axis", axis), ("count", count)).Part(slot, axis);

    /// <summary>Every campaign reason code.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        StepBroken,
        PlanEmpty,
        CanaryStopped,
        CanaryBorderline,
        CanaryOnlyCompleted,
        AwaitingPublish,
        AwaitingPublishNone,
        TraceMismatchHash,
        TraceMismatchWindow,
        ShutdownInterrupted,
        BoundaryInterrupted,
        AdvanceFailed,
        GpuWaitTimeout,
        OperatorStopped,
        OperatorContinued,
        PublishStoppedNone,
        PublishStoppedPartial,
        PublishApproved,
    ];

    /// <summary>The codes carried as notes.</summary>
    public static class Notes
    {
        /// <summary>
        /// Note codes are kept apart from the campaign codes and are listed in their own All. They
        /// mix ceiling, staleness and publish prefixes.
        /// </summary>
        public const string CeilingUnmeasured = "probe.ceiling.advice.unmeasured";
        public const string CeilingNone = "probe.ceiling.advice.none";
        public const string CeilingUnreadable = "probe.ceiling.advice.unreadable";
        public const string CeilingBoundedUndeclared = "probe.ceiling.advice.bounded.undeclared";
        public const string CeilingBoundedAt = "probe.ceiling.advice.bounded.at";
        public const string CeilingBoundedBelow = "probe.ceiling.advice.bounded.below";
        public const string CeilingAllocUnobserved = "probe.ceiling.advice.alloc.unobserved";
        public const string StalenessStale = "probe.staleness.stale";
        public const string StalenessUnknown = "probe.staleness.unknown";
        /// <summary>
        /// This code keeps the probe.campaign prefix, yet it is listed only among the notes and not
        /// in the outer All.
        /// </summary>
        public const string PublishUnpublished = "probe.campaign.publish.unpublished";

        /// <summary>Every note code.</summary>
        public static readonly IReadOnlyList<string> All =
        [
            CeilingUnmeasured,
            CeilingNone,
            CeilingUnreadable,
            CeilingBoundedUndeclared,
            CeilingBoundedAt,
            CeilingBoundedBelow,
            CeilingAllocUnobserved,
            StalenessStale,
            StalenessUnknown,
            PublishUnpublished,
        ];
    }
}
