namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Keeps skill-surface launch evidence physically separate from post-dispatch transcript
/// discovery. A listing means the provider reported that its session listed that surface; a
/// render/hook transcript reference proves only that the listed skill was used.
/// </summary>
/// <param name="Listed">The command evidence, present only when Claude Code emitted the launch listing.</param>
/// <param name="Rendered">Transcript execution reference evidence, also independent of headless launch.</param>
/// <param name="Exclusion">Turn-completion verdict, absent before the completed body is evaluated.</param>
public sealed record TurnSkillEvidence(
    TurnSkillListing Listed,
    TurnSkillRender Rendered,
    TurnSkillExclusionVerdict? Exclusion = null);
