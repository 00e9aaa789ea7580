using PriroTec.Conductor.Entities.Primitives;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>How a run's range lines up against the subject's items. Not a gate — only a measurement.</summary>
/// <param name="Range"><c>null</c> when nothing was measured or no range is known.</param>
/// <param name="Checked">Number of changed paths considered; <c>null</c> when nothing was measured.</param>
/// <param name="Items">Number of subject items; <c>null</c> when nothing was measured.</param>
/// <param name="Total">The number of flags found, before any trimming.</param>
/// <param name="Flags"><c>null</c> when nothing was measured.</param>
/// <param name="Absence">Why nothing was measured; <c>null</c> when the range was read.</param>
public sealed record BuildSubjectItemReport(
    string? Range = null,
    int? Checked = null,
    int? Items = null,
    int? Touched = null,
    int? Total = null,
    IReadOnlyList<BuildSubjectItemFlag>? Flags = null,
    string? Absence = null)
{
    /// <summary>At most this many flags are listed in a description; past this a note says the list was trimmed.</summary>
    public const int MaxReported = 10;

    public static string NotReachedAbsence => ConductorMessages.Text("build.subject.not.reached");

    public static BuildSubjectItemReport Unmeasured(string absence, string? range = null)
        => new(Range: range, Absence: absence);

    /// <summary>Counts which of <paramref name="items"/> a run's range touched and flags every touched item that is not among the phase labels. Each item is checked on its own, so a file can make several items count as touched.</summary>
    public static BuildSubjectItemReport Measure(BuildChanges changes, IReadOnlyList<SubjectItem> items, IEnumerable<string> phaseLabels)
    {
        var phases = new HashSet<string>(phaseLabels.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()), StringComparer.OrdinalIgnoreCase);
        var touchedCount = 0;
        var flags = new List<BuildSubjectItemFlag>();
        foreach (var item in items)
        {
            var matched = item.Touched(changes.Paths);
            if (matched.Count == 0)
            {
                continue;
            }

            touchedCount++;
            if (!phases.Contains(item.Label))
            {
                flags.Add(new BuildSubjectItemFlag(item.Label, matched[0], matched.Count));
            }
        }

        flags.Sort((a, b) => StringComparer.Ordinal.Compare(a.Label, b.Label));
        return new BuildSubjectItemReport(changes.Range, changes.Paths.Count, items.Count, touchedCount, flags.Count, flags);
    }

    public BuildSubjectItemReport Trim(int limit = MaxReported)
        => Flags is null || Flags.Count <= limit ? this : this with { Flags = Flags.Take(limit).ToList() };

    public string Describe()
    {
        if (Flags is null || Total is null)
        {
            return ConductorMessages.Text("build.subject.unmeasured", ("reason", Absence ?? ConductorMessages.Text("build.report.no.reason")));
        }

        if (Total is 0)
        {
            return ConductorMessages.Text("build.subject.none", ("items", Items), ("touched", Touched), ("checked", Checked));
        }

        var trimmed = Total > MaxReported ? " " + ConductorMessages.Text("build.report.trimmed", ("count", MaxReported)) : string.Empty;
        var lines = Flags.Take(MaxReported).Select(f => ConductorMessages.Text("build.subject.flag", ("label", f.Label), ("matched", f.Matched), ("example", f.Example)));
        return ConductorMessages.Text("build.subject.flags", ("total", Total), ("items", Items), ("trimmed", trimmed)) + " -- " + string.Join(" ; ", lines);
    }
}

public sealed record BuildSubjectItemFlag(string Label, string Example, int Matched);
