using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// One merge layer shown by the target-role picker. Non-binding layers keep
/// their reason rather than disappearing from the answer.
/// </summary>
public sealed record ProfileResolutionStep(
    string Step,
    string Outcome,
    string? Profile,
    string? Detail,
    string? DetailCode,
    IReadOnlyDictionary<string, object>? DetailParams);

/// <summary>
/// Stable reason codes for target-role layer decisions. These codes let the
/// workbench route the recovery to its own control without parsing the wording.
/// Switch client-side; do not concatenate.
/// </summary>
public static class ProfileStepCodes
{
    public const string SkippedIntent = "profile.step.skipped.intent";
    public const string SkippedUnbound = "profile.step.skipped.unbound";
    public const string SkippedCancelled = "profile.step.skipped.cancelled";
    public const string OverrideEmpty = "profile.step.override.empty";
    public const string OverrideBound = "profile.step.override.bound";
    public const string PolicyEmpty = "profile.step.policy.empty";
    public const string PolicyBound = "profile.step.policy.bound";
    public const string LaneEmpty = "profile.step.lane.empty";
    public const string LaneBound = "profile.step.lane.bound";
    public const string DefaultEmpty = "profile.step.default.empty";
    public const string DefaultBound = "profile.step.default.bound";

    public static readonly IReadOnlyList<string> All =
    [
        SkippedIntent, SkippedUnbound, SkippedCancelled,
        OverrideEmpty, OverrideBound,
        PolicyEmpty, PolicyBound,
        LaneEmpty, LaneBound,
        DefaultEmpty, DefaultBound,
    ];
}

public sealed record ProfileResolutionPreview(
    IReadOnlyList<ProfileResolutionStep> Steps,
    IReadOnlyList<string> Flags,
    string? Source = null,
    string? ExecutionProfile = null,
    string? Catalog = null,
    string? Model = null,
    string? Effort = null,
    string? FailureCode = null,
    string? Failure = null,
    string? Surface = null,
    string? Slot = null,
    string? FallbackReason = null,
    bool HasFallback = false,
    long? LoadedContextTokens = null,
    // The runtime's own typed error. It never reaches the wire: the same fact
    // travels as the Failure sentence plus the FailureCode string.
    [property: JsonIgnore] ConductorError? Error = null,
    // Values for the holes of the Failure sentence, bound by key.
    IReadOnlyDictionary<string, object>? FailureParams = null,
    string? LocalWindowSource = null,
    // A loaded local model was evicted to load the target. Kept off the wire.
    [property: JsonIgnore] LocalUnloadReport? LocalUnload = null,
    // Where the context window this plan will serve comes from.
    LocalTurnBudget? LocalBudget = null);
