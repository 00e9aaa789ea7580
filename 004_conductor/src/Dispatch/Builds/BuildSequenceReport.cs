/*
 * Counts the build sequence entries a change added and finds those that reuse a number held by a
 * differently named entry, then renders the result as a localized message. AddedBetween and
 * Clashes find the new entries and their collisions, Measure sorts the collisions and fills the
 * counts, and Describe produces text. A report made by Unmeasured carries only an absence reason,
 * which Describe shows instead.
 */
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildSequenceReport(
    string? Range = null,
    int? Sources = null,
    int? Touched = null,
    int? Added = null,
    int? Total = null,
    IReadOnlyList<BuildSequenceCollision>? Collisions = null,
    string? Absence = null)
{
    public const int MaxReported = 10;
    public const string MainSide = "main";

    public static BuildSequenceReport Unmeasured(string absence, string? range = null) => new(Range: range, Absence: absence);

    public static string NotReachedAbsence =>
        ConductorMessages.Text("build.sequence.not.reached");

    public static IReadOnlyList<BuildSequenceEntry> AddedBetween(
        IReadOnlyList<BuildSequenceEntry> head,
        IReadOnlyList<BuildSequenceEntry> @base)
    {
        // Entries match on name and number together, so an entry renumbered in head counts as
        // added.
        var known = @base.Select(e => (e.Name, e.Number)).ToHashSet();
        return head.Where(e => !known.Contains((e.Name, e.Number))).ToList();
    }

    public static IReadOnlyList<(BuildSequenceEntry, BuildSequenceEntry)> Clashes(
        IReadOnlyList<BuildSequenceEntry> added,
        IReadOnlyList<BuildSequenceEntry> others,
        IReadOnlyList<BuildSequenceEntry>? removed = null)
    {
        // Entries in removed are skipped, so a number freed by deleting its entry in the same
        // change is not reported as a clash.
        var dropped = (removed ?? []).Select(e => (e.Name, e.Number)).ToHashSet();
        // An entry with the same number and same name is not a clash. Example: added (x,5) against
        // others (y,5) and (z,5) yields two pairs.
        return added.SelectMany(a => others.Where(o =>
                o.Number == a.Number && !string.Equals(o.Name, a.Name, StringComparison.Ordinal)
                && !dropped.Contains((o.Name, o.Number)))
            .Select(o => (a, o)))
            .ToList();
    }

    public static BuildSequenceReport Measure(
        BuildChanges changes,
        int sources,
        int touched,
        int added,
        IEnumerable<BuildSequenceCollision> collisions)
    {
        // Sorting on every field makes the report order independent of the order collisions arrive
        // in.
        var ordered = collisions
            .OrderBy(c => c.Source, StringComparer.Ordinal)
            .ThenBy(c => c.Number)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .ThenBy(c => c.Where, StringComparer.Ordinal)
            .ThenBy(c => c.OtherName, StringComparer.Ordinal)
            .ToList();
        // Total is the full count, so it stays correct after Trim shortens Collisions.
        return new BuildSequenceReport(
            Range: changes.Range,
            Sources: sources,
            Touched: touched,
            Added: added,
            Total: ordered.Count,
            Collisions: ordered);
    }

    public BuildSequenceReport Trim(int limit = MaxReported)
    {
        if (Collisions is null || Collisions.Count <= limit)
        {
            return this;
        }

        return this with { Collisions = Collisions.Take(limit).ToList() };
    }

    public string Describe()
    {
        // A null Collisions or Total marks a report that was never measured.
        if (Collisions is null || Total is null)
            return ConductorMessages.Text("build.sequence.unmeasured", ("reason", Absence ?? ConductorMessages.Text("build.report.no.reason")));

        if (Total == 0)
            return ConductorMessages.Text("build.sequence.none", ("added", Added), ("touched", Touched));

        // Describe caps the list itself, so it needs no prior Trim: with Total 14 it lists 10
        // collisions and adds the trimmed note.
        var extra = Total > MaxReported ? " " + ConductorMessages.Text("build.report.trimmed", ("count", MaxReported)) : "";
        var summary = Collisions.Take(MaxReported).Select(DescribeCollision);
        return ConductorMessages.Text("build.sequence.collisions", ("total", Total), ("trimmed", extra)) + " -- " + string.Join(" ; ", summary);
    }

    public static string DescribeCollision(BuildSequenceCollision c)
    {
        return ConductorMessages.Text("build.sequence.collision",
            ("source", c.Source), ("number", c.Number), ("name", c.Name),
            ("where", c.Where), ("other", c.OtherName),
            ("carrier", c.Carrier ?? c.CarrierAbsence ?? ConductorMessages.Text("build.report.no.reason")));
    }
}
