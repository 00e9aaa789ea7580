using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch;

public sealed record LaneSeat(
    string Project,               /* the requested project name */
    string Lane,
    string? Role,
    string? Target,
    bool? Enabled,
    string? Profile = null)
{
    // The aaa names / globs this lane is used for.
    public IReadOnlyList<LaneAreaSelector> Areas { get; init; } = [];

    // work | review.
    public string Kind { get; init; } = LaneSeatKinds.Work;

    [JsonIgnore]
    public bool IsDisabled => Enabled is false;

    public string EffectiveRole =>
        string.IsNullOrWhiteSpace(Role) ? Lane.Trim() : Role.Trim();

    // Trimmed + lowercased so case/whitespace differences in Target do not
    // defeat the shared-lane collision check.
    public string LaunchFingerprint => (Target ?? string.Empty).Trim().ToLowerInvariant();

    // Areas compare by content, so two reads of the same row are equal.
    public bool Equals(LaneSeat? other) =>
        other is not null
        && Project == other.Project
        && Lane == other.Lane
        && Role == other.Role
        && Target == other.Target
        && Enabled == other.Enabled
        && Profile == other.Profile
        && Kind == other.Kind
        && Areas.SequenceEqual(other.Areas);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Project);
        hash.Add(Lane);
        hash.Add(Role);
        hash.Add(Target);
        hash.Add(Enabled);
        hash.Add(Profile);
        hash.Add(Kind);
        foreach (var area in Areas)
        {
            hash.Add(area);
        }

        return hash.ToHashCode();
    }
}

public sealed record LaneSeatMatch(LaneSeat Seat, string? Ambiguity);
