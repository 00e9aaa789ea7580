/*
 * Dotted error-code strings for execution profiles. Codes with the turn.profile prefix belong to
 * resolving a profile for a turn, including the local-model checks and fallback. Codes with the
 * plain profile prefix belong to validating profiles, rules, overrides and the default. The two
 * surface codes cover a retired or unknown surface.
 */
namespace PriroTec.Conductor.Dispatch.Profiles;

public static class ExecutionProfileCodes
{
    public const string Unresolved = "turn.profile.unresolved";
    public const string LanesUnreadable = "turn.profile.lanes.unreadable";
    public const string ReferenceNotFound = "profile.reference.not.found";
    public const string ModelUnavailable = "turn.profile.model.unavailable";
    public const string CatalogNotLaunchable = "turn.profile.catalog.not.launchable";
    public const string CatalogUnknown = "profile.catalog.unknown";
    public const string EffortInvalid = "turn.profile.effort.invalid";
    public const string RuleAmbiguous = "profile.rule.ambiguous";
    public const string DefaultRequired = "profile.default.required";
    public const string NameInvalid = "profile.name.invalid";
    public const string NameReserved = "profile.name.reserved";
    public const string ModelRequired = "profile.model.required";
    public const string RuleAxisInvalid = "profile.rule.axis.invalid";
    public const string PrimaryRequired = "profile.primary.required";
    public const string RuleOrderRequired = "profile.rule.order.required";
    public const string RuleIntentInvalid = "profile.rule.intent.invalid";
    public const string OverrideKeyRequired = "profile.override.key.required";
    public const string InUse = "profile.in.use";
    public const string NotFound = "profile.not.found";
    public const string FallbackInvalid = "profile.fallback.invalid";
    public const string BodyLegacyShape = "profile.body.legacy.shape";
    public const string SurfaceLegacyShape = "profile.surface.legacy.shape";
    public const string SurfaceRetired = "surface.retired";
    public const string SurfaceUnknown = "surface.unknown";
    /// <summary>
    /// The five Local codes share the turn.profile.local prefix and name separate failure points:
    /// certification, a usable window, loading, a busy GPU during loading, and the model already
    /// being in use.
    /// </summary>
    public const string LocalNotCertified = "turn.profile.local.not.certified";
    public const string LocalWindowUnusable = "turn.profile.local.window.unusable";
    public const string LocalLoadFailed = "turn.profile.local.load.failed";
    public const string LocalLoadGpuBusy = "turn.profile.local.load.gpu.busy";
    public const string LocalModelInUse = "turn.profile.local.model.in.use";
    /// <summary>
    /// FallbackFailed carries the turn-time prefix, while FallbackInvalid above carries the editing
    /// prefix, so the two codes cannot be mistaken for each other.
    /// </summary>
    public const string FallbackFailed = "turn.profile.fallback.failed";
}
