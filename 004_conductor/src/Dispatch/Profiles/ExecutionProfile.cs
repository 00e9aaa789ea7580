using System;
using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>A named execution profile: one primary model and an optional fallback.
/// <see cref="UpdatedAt"/> dates the last write of the setting.</summary>
public sealed record ExecutionProfile(
    string Name,
    ModelSpec Primary,
    DateTimeOffset UpdatedAt,
    ModelSpec? Fallback = null)
{
    /// <summary>The declared slots, primary first then fallback — for per-model stats and display.</summary>
    public IEnumerable<(string Slot, ModelSpec Spec)> Slots()
    {
        yield return ("primary", Primary);
        if (Fallback != null) yield return ("fallback", Fallback);
    }
}
