namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>Wire vocabulary for where a profile choice came from. Shown on wait/status, never persisted.</summary>
public static class ProfileSources
{
    public const string PhaseOverride = "phase-override";
    public const string LaneDefault = "lane-default";
    public const string GlobalDefault = "global-default";

    /// <summary>
    /// A matched policy rule. The source carries the rule id so a consumer can
    /// jump from a launched turn to the exact <c>describe</c> shape.
    /// </summary>
    public static string Policy(int ruleId) => $"policy:{ruleId}";
}
