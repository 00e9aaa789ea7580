/*
 * Decides whether a turn may exclude skills, and afterwards checks the excluded names against
 * measured skill evidence. The gate turns a requested list into an exclusion record or rejects it.
 * The reader attaches a verdict to the turn's evidence only when the exclusion names at least one
 * skill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnSkillExclusion(IReadOnlyList<string> Names, bool Measurement);

public sealed record TurnSkillExclusionVerdict(IReadOnlyList<string> Requested, string Verdict, IReadOnlyList<string> Present);

public static class TurnSkillExclusionGate
{
    public const string UnmarkedCode = "turn.skill.exclusion.unmarked";
    public const string VerifyCode = "turn.skill.exclusion.verify";

    /// <summary>
    /// A normalized list that is null gives null without measurement, and an empty marked exclusion
    /// with it. A non-null list needs measurement and an intent other than "verify". Otherwise the
    /// method throws a rejection that carries the task reference, the phase and the comma-joined
    /// skills, both in the message and as extensions.
    /// </summary>
    public static TurnSkillExclusion? Resolve(IReadOnlyList<string>? excludeSkills, bool measurement, string intent, string? taskRef, int phaseNumber)
    {
        var normalized = ProfileSelector.NormalizeSkills(excludeSkills);
        if (normalized is null)
        {
            if (!measurement)
            {
                // not asked for at all — byte-invariant by omission
                return null;
            }

            // With measurement but no skills, a record still comes back so the turn stays marked.
            // WithVerdict then skips it because Names is empty.
            return new TurnSkillExclusion(Array.Empty<string>(), true);
        }

        var skills = string.Join(", ", normalized);
        if (!measurement)
        {
            throw ConductorException.Rejected(UnmarkedCode, ConductorMessages.Text(UnmarkedCode,
                ("taskRef", taskRef),
                ("phase", phaseNumber),
                ("skills", skills)),
                extensions: Params(taskRef, phaseNumber, skills));
        }

        if (intent == "verify")
        {
            throw ConductorException.Rejected(VerifyCode, ConductorMessages.Text(VerifyCode,
                ("taskRef", taskRef),
                ("phase", phaseNumber),
                ("skills", skills)),
                extensions: Params(taskRef, phaseNumber, skills));
        }

        return new TurnSkillExclusion(normalized, true);
    }

    static IReadOnlyDictionary<string, object?> Params(string? taskRef, int phaseNumber, string skills) =>
        ErrorParams.Of(("taskRef", taskRef), ("phase", phaseNumber), ("skills", skills));
}

public static class TurnSkillExclusionReader
{
    public static TurnSkillEvidence WithVerdict(TurnSkillEvidence evidence, TurnSkillExclusion? exclusion)
    {
        return evidence is not null && exclusion is { Names.Count: > 0 }
            ? evidence with { Exclusion = Verdict(exclusion.Names, evidence) }
            : evidence;
    }

    public static TurnSkillExclusionVerdict Verdict(IReadOnlyList<string> requested, TurnSkillEvidence evidence)
    {
        var wanted = new HashSet<string>(requested, StringComparer.Ordinal);
        // Only sources whose Status is "olculdu" count. Any other source becomes null, so the
        // verdict can tell an unmeasured turn from one with no matches.
        var listed = evidence.Listed is { Status: "olculdu", Names: { } names } ? names : null;
        var rendered = evidence.Rendered is { Status: "olculdu", Files: { } files } ? files.Select(static f => f.Name).ToList() : null;
        var present = (listed ?? Array.Empty<string>()).Concat(rendered ?? new List<string>()).Where(wanted.Contains).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // For example, requested {a,b} with listed [b] and rendered file names [c] gives present
        // [b] and "delindi". When no requested name appears, "tutuyor" needs both sources
        // measured; if either is missing, the verdict is "olculmedi".
        var verdict = present.Length > 0 ? "delindi" : listed is not null && rendered is not null ? "tutuyor" : "olculmedi";
        return new TurnSkillExclusionVerdict(requested, verdict, present);
    }
}
