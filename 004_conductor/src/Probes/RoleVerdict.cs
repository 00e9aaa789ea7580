/*
 * Defines the fixed reason codes for role pinning verdicts, grouped under gate, preflight,
 * capability class and path prefixes. It also defines the per-row verdict record, which keeps the
 * two classes and their coded reasons side by side and derives display strings from them.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

public static class RolePinReasonCodes
{
    public const string GateRetired = "probe.role.gate.retired";
    public const string GateAbsent = "probe.role.gate.absent";
    public const string GateUnpublished = "probe.role.gate.unpublished";
    public const string GateUntraceable = "probe.role.gate.untraceable";
    public const string PreflightRed = "probe.role.preflight.red";
    public const string ClassNone = "probe.role.class.none";
    public const string ClassPassed = "probe.role.class.passed";
    public const string ClassBelow = "probe.role.class.below";
    public const string ClassPreflight = "probe.role.class.preflight";
    public const string ClassMeasured = "probe.role.class.measured";
    /// <summary>
    /// This code begins with the full ClassMeasured code, so a prefix match on ClassMeasured also
    /// matches it.
    /// </summary>
    public const string ClassMeasuredDetail = "probe.role.class.measured.detail";
    public const string ClassBlocked = "probe.role.class.blocked";
    public const string ClassNotRun = "probe.role.class.not.run";
    public const string ClassUnknown = "probe.role.class.unknown";
    public const string PathUnpublished = "probe.role.path.unpublished";
    public const string PathNotRun = "probe.role.path.not.run";
    public const string PathConflict = "probe.role.path.conflict";
    public const string PathUntraceable = "probe.role.path.untraceable";
    public const string PathUnpublishedIgnored = "probe.role.path.part.unpublished.ignored";

    /// <summary>
    /// Lists all 19 codes in declaration order; a new constant is not included unless it is added
    /// here by hand.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        GateRetired, GateAbsent, GateUnpublished, GateUntraceable, PreflightRed,
        ClassNone, ClassPassed, ClassBelow, ClassPreflight, ClassMeasured, ClassMeasuredDetail,
        ClassBlocked, ClassNotRun, ClassUnknown,
        PathUnpublished, PathNotRun, PathConflict, PathUntraceable, PathUnpublishedIgnored,
    ];
}

/// <summary>One row per role x model. The capability-class and path-class are separate fields, not one class; reasons are coded text + parts.</summary>
public sealed record RoleVerdict(
    string ModelKey,
    string Role,
    string CapabilityClass,
    string PathClass,
    bool Pinned,
    string Topology,
    string Reasoning,
    CodedText Capability,
    CodedText Path,
    IReadOnlyList<CodedPart> PathParts)
{
    /// <summary>
    /// Exposes only the text of Capability, with no parts, unlike PathReason.
    /// </summary>
    public string CapabilityReason => Capability.Text;

    /// <summary>
    /// Rebuilt by RolePinDeriver.Join on every read rather than stored.
    /// </summary>
    public string PathReason => RolePinDeriver.Join(Path, PathParts);

    /// <summary>
    /// With Role "planner", classes "passed" and "direct", Topology "single" and Reasoning "low",
    /// this yields "planner: kabiliyet-passed / yol-direct @ single, low"; ModelKey and Pinned are
    /// left out.
    /// </summary>
    public string Text => $"{Role}: kabiliyet-{CapabilityClass} / yol-{PathClass} @ {Topology}, {Reasoning}";
}
