namespace PriroTec.Conductor.Dispatch.Discovery;

// Total merge of a discovery outcome into the published model config, and
// additive-only merge (§4.C4).
public static class ModelMerge
{
    /// <summary>Marker tag applied (not deleted) to a model absent from a full upstream refresh.</summary>
    public const string RemovedTag = "removed-from-source";

    /// <summary>
    /// System-owned tag namespaces. These are written by discovery from live backend
    /// state (residency, T2 envelope calibration, loaded-model pin resolution) and must
    /// NOT be treated as user-owned labels: the staleness rule preserves user-owned tags
    /// against upstream deletion, which would otherwise make a once-pinned (now unloaded)
    /// system tag immortal with the stale tag taking priority over fresh state.
    /// </summary>
    private static readonly string[] SourceOwnedTagPrefixes = ["pin:", "stale-key:", "ctx:"];
    private static readonly HashSet<string> SourceOwnedTags = new(new[] { "loaded" }, StringComparer.OrdinalIgnoreCase);

    public static DiscoveryResult ApplyDiscovery(
        RunnerModelConfig config, DiscoveryOutcome discovered, DateTime nowUtc, bool pruneMissing = false)
    {
        // Additive discovery whose totality wasn't proven keeps its last-known catalog;
        // always record the latest discovery status.
        config.LastDiscoveryAt = nowUtc;
        config.DiscoveryStatus = discovered.Status;
        config.DiscoveryReason = discovered.Reason;
        config.DiscoveryReasonCode = discovered.ReasonCode;
        config.DiscoveryReasonParams = discovered.ReasonParams;

        if (discovered.IsAdditive)
        {
            var added = AddMissing(config, discovered.Models, nowUtc);
            if (added.Added.Count > 0) config.UpdatedAt = nowUtc;
            return added;
        }
        if (!discovered.IsMeasured) return DiscoveryResult.Empty;
        config.UpdatedAt = nowUtc;
        return Apply(config, discovered.Models, nowUtc, pruneMissing);
    }

    /// <summary>
    /// Additive-only merge for providers that currently expose a subset of routable models:
    /// new ids are appended, existing ids are never updated, no pruning/staleness rule.
    /// </summary>
    public static DiscoveryResult AddMissing(
        RunnerModelConfig config, IReadOnlyList<DiscoveredModel> known, DateTime nowUtc)
    {
        var existingIds = new HashSet<string>(config.Models.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
        var added = new List<string>();
        var entries = new List<ModelEntry>(config.Models);
        foreach (var d in known)
        {
            if (!existingIds.Add(d.Id)) continue;
            entries.Add(NewEntry(d, nowUtc));
            added.Add(d.Id);
        }

        config.Models = entries.OrderBy(m => m.Order).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
        return new DiscoveryResult(added, [], [], entries.Count - added.Count);
    }

    /// <summary>
    /// Apply a fully-refreshed discovery to the registry. New models are appended,
    /// source-owned fields updated on existing entries, and models absent from
    /// discovery are marked stale in Tags (not deleted) so users keep a paper trail.
    /// When <paramref name="pruneMissing"/> is true (complete upstream id enumeration),
    /// upstream-absent models are removed from config and reported as stale.
    /// </summary>
    public static DiscoveryResult Apply(
        RunnerModelConfig config, IReadOnlyList<DiscoveredModel> discovered, DateTime nowUtc, bool pruneMissing = false)
    {
        var byId = config.Models.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);
        var discoveredIds = new HashSet<string>(discovered.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);

        var added = new List<string>();
        var updated = new List<string>();
        var stale = new List<string>();
        var unchanged = 0;
        var merged = new List<ModelEntry>();

        foreach (var d in discovered)
        {
            if (byId.TryGetValue(d.Id, out var existing))
            {
                var changed = false;
                if (existing.Label != d.Label) { existing.Label = d.Label; changed = true; }
                if (!existing.Capabilities.SequenceEqual(d.Capabilities)) { existing.Capabilities = d.Capabilities.ToArray(); changed = true; }
                if (existing.Availability != d.Availability) { existing.Availability = d.Availability; changed = true; }
                if (existing.Preferred != d.Preferred) { existing.Preferred = d.Preferred; changed = true; }
                if (!string.Equals(existing.Source, d.Source, StringComparison.Ordinal)) { existing.Source = d.Source; changed = true; }
                // Tags are mixed-owner: source-OWNED system tags (residency,
                // T2 calibration, pin resolution) are adopted fresh from discovery; only
                // user-owned labels are preserved. Otherwise a once-pinned model's stale
                // pin:/ctx: tags are immortal — and under the staleness rule they'd take
                // priority over the fresh loaded/ctx state.
                var set = new HashSet<string>(
                    existing.Tags.Where(t => !SourceOwnedTags.Contains(t) &&
                        !SourceOwnedTagPrefixes.Any(p => t.StartsWith(p, StringComparison.OrdinalIgnoreCase))),
                    StringComparer.OrdinalIgnoreCase);
                set.Remove(RemovedTag); // model returned; clear any prior stale marker
                foreach (var t in d.Tags) set.Add(t);
                if (!set.SetEquals(new HashSet<string>(existing.Tags, StringComparer.OrdinalIgnoreCase)))
                {
                    existing.Tags = set.ToArray();
                    changed = true;
                }
                if (changed) updated.Add(existing.Id);
                else unchanged++;
                merged.Add(existing);
            }
            else
            {
                merged.Add(NewEntry(d, nowUtc));
                added.Add(d.Id);
            }
        }

        foreach (var m in config.Models)
        {
            if (discoveredIds.Contains(m.Id)) continue;
            if (pruneMissing)
            {
                // Dropped from config; reported in the stale list.
                stale.Add(m.Id);
                continue;
            }
            if (!m.Tags.Contains(RemovedTag, StringComparer.OrdinalIgnoreCase))
            {
                m.Tags = [.. m.Tags, RemovedTag];
                stale.Add(m.Id);
            }
            else unchanged++;
            merged.Add(m);
        }

        config.Models = merged.OrderBy(m => m.Order).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
        return new DiscoveryResult(added, updated, stale, unchanged);
    }

    private static ModelEntry NewEntry(DiscoveredModel d, DateTime nowUtc) => new()
    {
        Id = d.Id,
        Label = d.Label,
        Source = d.Source,
        Enabled = d.Preferred,
        Order = 999,
        Tags = d.Tags.ToArray(),
        Capabilities = d.Capabilities.ToArray(),
        Availability = d.Availability,
        Preferred = d.Preferred,
        DiscoveredAt = nowUtc
    };
}
