/*
 * Holds the fixed string keys for provisioning reason, skip, result, denial, lifetime and step
 * lines as public constants, and gathers every one of them into the All list. Each key is a
 * dot-separated path whose first segment is either credential or workfolder. Depth varies from two
 * segments, as in credential.exception, to five, as in workfolder.step.prepare.project.skipped, so
 * a consumer cannot assume a fixed number of parts. The class keeps no state beyond that list and
 * needs no call order.
 */
namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>
/// The dotted namespace keys of the credential reason and result lines.
///
/// A consumer renders them by looking them up in a shipped message table, never by parsing the
/// English sentence and never by branching on this class (which renders no user text and returns
/// no prose).
/// </summary>
public static class CredentialTextCodes
{
    /// <summary>
    /// Because these are const fields, C# copies each value into every compiled caller. Changing a
    /// key string therefore means rebuilding every assembly that reads it. Renaming only the field
    /// leaves the value, and so the message table lookup, unchanged.
    /// </summary>
    public const string Exception = "credential.exception";

    // Folder paused reasons.
    public const string ReasonFolderEmpty = "credential.reason.folder.empty";
    public const string ReasonFolderRevoked = "credential.reason.folder.revoked";
    public const string ReasonFolderUnconfirmed = "credential.reason.folder.unconfirmed";
    public const string ReasonFolderUndelivered = "credential.reason.folder.undelivered";
    public const string ReasonFolderEdited = "credential.reason.folder.edited";
    public const string ReasonFolderSame = "credential.reason.folder.same";

    // Slot paused reasons.
    public const string ReasonSlotEmpty = "credential.reason.slot.empty";
    public const string ReasonSlotSame = "credential.reason.slot.same";

    // Diff paused reasons.
    public const string ReasonDiffUntracked = "credential.reason.diff.untracked";
    public const string ReasonDiffMachine = "credential.reason.diff.machine";

    public const string ReasonDiffProfile = "credential.reason.diff.profile";
    public const string ReasonDiffProjects = "credential.reason.diff.projects";
    public const string ReasonDiffRole = "credential.reason.diff.role";
    public const string ReasonDiffScopes = "credential.reason.diff.scopes";

    // Parent paused reasons.
    public const string ReasonParentReplace = "credential.reason.parent.replace";
    public const string ReasonParentAlone = "credential.reason.parent.alone";
    public const string ReasonParentOrphans = "credential.reason.parent.orphans";
    public const string ReasonParentKept = "credential.reason.parent.kept";
    public const string ReasonParentSingleton = "credential.reason.parent.singleton";

    /// <summary>
    /// ReasonExcluded, SkipExcluded and ResultExcluded all end in excluded but differ in the second
    /// segment, so each one is its own table entry. A lookup must match the full key, not just its
    /// last segment.
    /// </summary>
    public const string ReasonExcluded = "credential.reason.excluded";

    // Group skips (credential only).
    public const string SkipUnselected = "credential.skip.unselected";
    public const string SkipExcluded = "credential.skip.excluded";
    public const string SkipCatalogEmpty = "credential.skip.catalog.empty";
    public const string SkipCatalogAmbiguous = "credential.skip.catalog.ambiguous";
    public const string SkipCatalogUnreadable = "credential.skip.catalog.unreadable";
    public const string SkipCatalogNoGateway = "credential.skip.catalog.nogateway";

    // Credential group results.
    public const string ResultMissing = "credential.result.missing";
    public const string ResultPending = "credential.result.pending";
    public const string ResultUnwritten = "credential.result.unwritten";
    public const string ResultExcluded = "credential.result.excluded";
    public const string ResultAdded = "credential.result.added";
    public const string ResultRemoved = "credential.result.removed";

    // Credential-group denials.
    public const string DenialPatIssue = "credential.denial.patissue";
    public const string DenialLane = "credential.denial.lane";

    public const string DenialProjects = "credential.denial.projects";

    // Expiry surfacing.
    public const string LifetimeUnknown = "workfolder.lifetime.unknown";
    /// <summary>
    /// The lifetime and step keys begin with workfolder rather than credential. Filtering keys by
    /// the credential prefix would therefore leave out these 22 entries even though this class
    /// declares them.
    /// </summary>
    public const string LifetimeTrimmed = "workfolder.lifetime.trimmed";
    public const string LifetimeExtended = "workfolder.lifetime.extended";

    // Work-folder whole-step coded lines.
    public const string StepBlocked = "workfolder.step.blocked";
    public const string StepPrepareDeleted = "workfolder.step.prepare.deleted";
    public const string StepPrepareWritten = "workfolder.step.prepare.written";
    public const string StepPrepareProjectSkipped = "workfolder.step.prepare.project.skipped";
    public const string StepPrepareUntraced = "workfolder.step.prepare.untraced";
    public const string StepPrepareUnversioned = "workfolder.step.prepare.unversioned";
    public const string StepApiWritten = "workfolder.step.api.written";
    public const string StepApiUncovered = "workfolder.step.api.uncovered";
    public const string StepApiUnwritten = "workfolder.step.api.unwritten";
    public const string StepApiPrevious = "workfolder.step.api.previous";
    public const string StepCoordinatorUnwritten = "workfolder.step.coordinator.unwritten";
    public const string StepCoordinatorDisabled = "workfolder.step.coordinator.disabled";
    public const string StepCoordinatorEditor = "workfolder.step.coordinator.editor";
    public const string StepCoordinatorNoUrl = "workfolder.step.coordinator.nourl";
    public const string StepCoordinatorWritten = "workfolder.step.coordinator.written";
    public const string StepUnselected = "workfolder.step.unselected";
    /// <summary>
    /// StepApiSynced carries the api segment but is declared apart from the other API step keys.
    /// Grouping in this file is only visual, since lookups go by the full string.
    /// </summary>
    public const string StepApiSynced = "workfolder.step.api.synced";
    public const string StepGuideWritten = "workfolder.step.guide.written";
    public const string StepGuideWarning = "workfolder.step.guide.warning";

    /// <summary>
    /// Lists all 58 keys once each, but not in declaration order: the lifetime keys follow the API
    /// step keys, and the prepare keys are reordered. Code that needs declaration order cannot rely
    /// on this list. A new constant reaches All only when it is added here by hand, because the
    /// list is written out rather than built from the fields.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Exception,
        ReasonFolderEmpty, ReasonFolderRevoked, ReasonFolderUnconfirmed, ReasonFolderUndelivered, ReasonFolderEdited, ReasonFolderSame,
        ReasonSlotEmpty, ReasonSlotSame,
        ReasonDiffUntracked, ReasonDiffMachine, ReasonDiffProfile, ReasonDiffProjects,
        ReasonDiffRole, ReasonDiffScopes,
        ReasonParentReplace, ReasonParentAlone, ReasonParentOrphans, ReasonParentKept, ReasonParentSingleton,
        ReasonExcluded,
        SkipUnselected, SkipExcluded, SkipCatalogEmpty, SkipCatalogAmbiguous, SkipCatalogUnreadable, SkipCatalogNoGateway,
        ResultMissing, ResultPending, ResultUnwritten, ResultExcluded, ResultAdded, ResultRemoved,
        DenialPatIssue, DenialLane, DenialProjects,
        StepBlocked,
        StepPrepareDeleted, StepPrepareWritten, StepPrepareUnversioned, StepPrepareProjectSkipped, StepPrepareUntraced,
        StepApiWritten, StepApiUncovered, StepApiUnwritten, StepApiPrevious,
        LifetimeUnknown, LifetimeTrimmed, LifetimeExtended,
        StepCoordinatorUnwritten, StepCoordinatorDisabled, StepCoordinatorEditor,
        StepCoordinatorNoUrl, StepCoordinatorWritten,
        StepUnselected,
        StepApiSynced, StepGuideWritten, StepGuideWarning,
    ];
}
