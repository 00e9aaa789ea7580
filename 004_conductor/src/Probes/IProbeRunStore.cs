/*
 * Stores probe run records and answers paged, filtered queries over them; the axis queries are
 * default members that fetch every "axis" run through ListRecent or ListByModel and filter in
 * memory.
 */
namespace PriroTec.Conductor.Probes;

public interface IProbeRunStore
{
    void Insert(ProbeRunRecord run);

    void Update(ProbeRunRecord run);

    ProbeRunRecord? Get(string id);

    IReadOnlyList<ProbeRunRecord> ListByModel(string modelKey, int limit = 20, int offset = 0, string? kind = null);

    IReadOnlyList<ProbeRunRecord> ListRecent(int limit = 20, int offset = 0, string? kind = null);

    IReadOnlyList<ProbeRunRecord> ListBySweep(string sweepId);

    int Count(string? modelKey = null, string? kind = null);

    IReadOnlyList<ProbeRunRecord> ListNonTerminal();

    public IReadOnlyList<ProbeRunRecord> ListByArmAxes(
       string? modelKey,
       IReadOnlyCollection<string> axes,
       int limit = 20,
       int offset = 0)
    {
        // Paging is applied after the axis filter, so offset and limit count only matching runs.
        return AllArmRuns(modelKey, axes).Skip(offset).Take(limit).ToList();
    }

    public int CountByArmAxes(string? modelKey, IReadOnlyCollection<string> axes)
        => AllArmRuns(modelKey, axes).Count();

    private IEnumerable<ProbeRunRecord> AllArmRuns(
       string? modelKey,
       IReadOnlyCollection<string> axes)
    {
        // A null, empty or whitespace modelKey searches across all models instead of one.
        var runs = string.IsNullOrWhiteSpace(modelKey)
           ? ListRecent(int.MaxValue, 0, "axis")
           : ListByModel(modelKey, int.MaxValue, 0, "axis");
        // A run matches when any of its axes equals a requested axis, ignoring case; an empty axes
        // collection matches nothing.
        return runs.Where(r => r.Axes.Any(a => axes.Contains(a, StringComparer.OrdinalIgnoreCase)));
    }
}
