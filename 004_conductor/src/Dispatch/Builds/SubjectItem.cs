using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One catalog subject item with its path patterns compiled — the shape the boot cache and the
/// touched-set intersection share.
/// </summary>
public sealed record SubjectItem(string Label, IReadOnlyList<SubjectPathPattern> Patterns)
{
    /// <summary>
    /// The given touched paths (the run's changed paths ∪ any lease-declared <c>claimed</c> paths —
    /// the caller forms the union) that any of this item's patterns match. Deterministic: ordinal order.
    /// </summary>
    public IReadOnlyList<string> Touched(IEnumerable<string> paths) =>
        [.. paths.Where(p => Patterns.Any(pattern => pattern.Matches(p))).Order(StringComparer.Ordinal)];

    /// <summary>
    /// Parses the fetched catalog into compiled <see cref="SubjectItem"/>s. One bad item refuses the
    /// whole read, with its reason in the user's Language — the same declaration-quality gate as the
    /// rest of the catalog chain (this chain's items are builder-authored: a pattern that matches
    /// less than its author meant at boot is the failure, named then, never discovered at phase end).
    /// A label is what the decomposing reader is told to NAME, so a duplicate — two items the reader
    /// could not tell apart, and a name the request echo could not resolve — is refused like any
    /// other unnameable declaration.
    /// </summary>
    public static (IReadOnlyList<SubjectItem>? Items, string? Failure) Parse(SubjectItemListResult? result)
    {
        var items = result?.Items;
        if (items is null)
            return (null, ConductorMessages.Text("build.subject.items.missing"));

        var parsed = new List<SubjectItem>(items.Count);
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var label = item?.Label?.Trim();
            if (string.IsNullOrEmpty(label))
                return (null, ConductorMessages.Text("build.subject.item.no.label"));
            if (!labels.Add(label))
                return (null,
                    ConductorMessages.Text("build.subject.item.duplicate", ("label", label)));
            var patterns = item!.PathPatterns;
            if (patterns is not { Count: > 0 })
                return (null,
                    ConductorMessages.Text("build.subject.item.no.patterns", ("label", label)));
            var compiled = new List<SubjectPathPattern>(patterns.Count);
            foreach (var p in patterns)
            {
                var (pattern, failure) = SubjectPathPattern.Parse(p);
                if (pattern is null)
                    return (null, ConductorMessages.Text("build.subject.pattern.invalid",
                        ("label", label), ("pattern", p ?? "null"), ("reason", failure!)));
                compiled.Add(pattern);
            }
            parsed.Add(new SubjectItem(label, compiled));
        }
        return (parsed, null);
    }
}
