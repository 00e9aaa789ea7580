/*
 * Builds and compares lane stamps, which are selectors of role, work type, scope, stack, model
 * tier and excluded skills. Requested derives the wanted selector from a phase, an intent and an
 * execution profile. Matches checks a stored stamp against that selector field by field, ignoring
 * case and treating blank and null as equal. Describe renders a stamp as a slash-joined label for
 * messages.
 */
using System.Linq;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

internal static class TurnLaneStamp
{
    public static ProfileSelector Requested(PhaseDetail phase, string intent, string laneRole, TurnExecutionProfile profile,
        System.Collections.Generic.IReadOnlyList<string>? excludedSkills = null)
        => new(
            laneRole.Trim(),
            Blank(EffectiveProfile.WorkType(phase.WorkType, phase.Status, intent)),
            Blank(phase.Scope),
            Blank(phase.Stack),
            TurnLaneSlots.TierOf(profile),
            ProfileSelector.NormalizeSkills(excludedSkills));

    /// <summary>
    /// A null stamp never matches. Skill lists are compared in order after NormalizeSkills, with
    /// ordinal comparison rather than the case-insensitive one used for the other fields.
    /// </summary>
    public static bool Matches(ProfileSelector? stamp, ProfileSelector requested)
        => stamp is not null
           && Same(stamp.Role, requested.Role)
           && Same(stamp.WorkType, requested.WorkType)
           && Same(stamp.Scope, requested.Scope)
           && Same(stamp.Stack, requested.Stack)
           && Same(stamp.ModelTier, requested.ModelTier)
           && SameSkills(stamp.ExcludedSkills, requested.ExcludedSkills);

    public static string Describe(ProfileSelector? selector)
    {
        if (selector is null)
        {
            return ConductorMessages.Text("turn.lane.stamp#none");
        }
        var skills = ProfileSelector.NormalizeSkills(selector.ExcludedSkills);
        // For example, role analyst with blank work type and scope, stack dotnet and tier T gives
        // analyst/-/-/dotnet/T. The -skills: suffix is appended only when NormalizeSkills returns
        // non-null.
        return string.Join("/", [selector.Role, Dash(selector.WorkType), Dash(selector.Scope),
               Dash(selector.Stack), selector.ModelTier])
               + (skills is null ? "" : "-skills:" + string.Join(",", skills));
    }

    private static bool Same(string? a, string? b)
        => string.Equals(Blank(a), Blank(b), System.StringComparison.OrdinalIgnoreCase);

    private static bool SameSkills(System.Collections.Generic.IReadOnlyList<string>? a,
        System.Collections.Generic.IReadOnlyList<string>? b)
        => (ProfileSelector.NormalizeSkills(a) ?? []).SequenceEqual(
            ProfileSelector.NormalizeSkills(b) ?? [], System.StringComparer.Ordinal);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private static string Dash(string? value) => Blank(value) ?? "-";
}
