/*
 * Defines the dotted string codes for build notes and absence reasons, grouped under step,
 * identity, dispatch and coordinator, and collects every one of them in All.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Pairs a code string with a count.
/// </summary>
public sealed record BuildWarningCount(string Code, int Count);

public static class BuildRecordCodes
{
    /// <summary>
    /// Step notes sit under build.step.note; the other codes below are absence reasons.
    /// </summary>
    public const string StepCountsInconsistent = "build.step.note.counts.inconsistent";
    public const string StepNoTests = "build.step.note.no.tests";
    public const string StepNotRun = "build.step.note.not.run";
    public const string IdentityLane = "build.identity.absence.lane";
    public const string IdentityUnresolved = "build.identity.absence.unresolved";
    public const string IdentityNoPlan = "build.identity.absence.no.plan";
    public const string IdentityUnplanned = "build.identity.absence.unplanned";
    public const string IdentityTreeUnread = "build.identity.absence.tree.unread";
    public const string IdentityDiverged = "build.identity.absence.diverged";
    public const string DispatchNone = "build.dispatch.absence.none";
    public const string DispatchAmbiguous = "build.dispatch.absence.ambiguous";
    public const string DispatchAccept = "build.dispatch.absence.accept";
    /// <summary>
    /// Coordinator codes are split by lane, verify and caller, each naming what was not found.
    /// </summary>
    public const string CoordinatorLaneNoAddress = "build.coordinator.absence.lane.no.address";
    public const string CoordinatorLaneNoSession = "build.coordinator.absence.lane.no.session";
    public const string CoordinatorVerifyNoAddress = "build.coordinator.absence.verify.no.address";
    public const string CoordinatorVerifyNoSession = "build.coordinator.absence.verify.no.session";
    public const string CoordinatorCallerNoContext = "build.coordinator.absence.caller.no.context";
    public const string CoordinatorCallerUnidentified = "build.coordinator.absence.caller.unidentified";

    /// <summary>
    /// NoteSlot is not one of the codes and is not listed in All.
    /// </summary>
    public const string NoteSlot = "note";
    /// <summary>
    /// Lists all 18 codes in declaration order; a code declared above but not added here is not
    /// part of All.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [StepCountsInconsistent, StepNoTests, StepNotRun, IdentityLane, IdentityUnresolved, IdentityNoPlan, IdentityUnplanned, IdentityTreeUnread, IdentityDiverged, DispatchNone, DispatchAmbiguous, DispatchAccept, CoordinatorLaneNoAddress, CoordinatorLaneNoSession, CoordinatorVerifyNoAddress, CoordinatorVerifyNoSession, CoordinatorCallerNoContext, CoordinatorCallerUnidentified];
}
