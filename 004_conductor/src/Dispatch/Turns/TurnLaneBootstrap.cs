/*
 * Status strings for skill evidence, measured or not, and for skill-exclusion verdicts: holds,
 * breached, or unmeasured.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnSkillEvidenceStatus
{
    public const string Measured = "olculdu";
    public const string Unmeasured = "olculmedi";
}

public static class TurnSkillExclusionVerdicts
{
    public const string Holds = "tutuyor";
    public const string Breached = "delindi";
    public const string Unmeasured = "olculmedi";
}
