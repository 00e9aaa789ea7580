using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>One constraint axis of a profile binding rule (phase/role/stage). A <b>wildcard</b> axis
/// (null values — also the parse of "absent"/"*") matches every value; otherwise the listed values
/// match exactly (case-insensitively).</summary>
public sealed record RuleAxis(IReadOnlyList<string>? Values)
{
    public const string Wildcard = "*";

    public static readonly RuleAxis Any = new((IReadOnlyList<string>?)null);

    public bool IsWildcard => Values == null;

    public bool Matches(string value) =>
        IsWildcard || (!string.IsNullOrWhiteSpace(value) && Values!.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase));

    /// <summary>True when some concrete value is admitted by both axes (a wildcard overlaps everything).</summary>
    public bool Overlaps(RuleAxis other) =>
        IsWildcard || other.IsWildcard || Values!.Intersect(other.Values!, StringComparer.OrdinalIgnoreCase).Any();

    /// <summary>Stored/wire form: comma-joined values, or "*" for the wildcard.</summary>
    public string Serialize() => IsWildcard ? Wildcard : string.Join(",", Values!);

    /// <summary>Parse a wire/stored axis value: absent/blank/"*" → wildcard; otherwise a
    /// comma-separated, normalized (trimmed, lower-cased, deduplicated, ordered) value set. A "*" mixed
    /// among values is rejected. <paramref name="axisName"/> names the axis in the error.</summary>
    public static RuleAxis Parse(string? raw, string axisName)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == Wildcard)
            return Any;
        var values = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(v => v.ToLowerInvariant()).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal)
            .ToList();
        if (values.Count == 0)
            return Any;
        if (values.Contains(Wildcard))
            throw ConductorException.Rejected("profile.rule.axis.invalid",
                ConductorMessages.Text("profile.rule.axis.invalid", ("axis", axisName), ("raw", raw)));
        return new RuleAxis(values);
    }
}
