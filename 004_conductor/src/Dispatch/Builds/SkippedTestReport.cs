namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Bir kosumda atlanan testler: toplam ve adlar.</summary>
public sealed record SkippedTestReport(int Total, IReadOnlyList<SkippedTestReport.Test> Tests)
{
    public sealed record Test(string Name);

    /// <summary>Adim raporlarini tek rapora toplar; hic rapor yoksa null.</summary>
    public static SkippedTestReport? Merge(IEnumerable<SkippedTestReport?> reports)
    {
        var all = reports.OfType<SkippedTestReport>().ToList();
        return all.Count == 0 ? null : new(all.Sum(r => r.Total), [.. all.SelectMany(r => r.Tests)]);
    }

    /// <summary>Ad listesini sinira kirpar; toplam kalir.</summary>
    public SkippedTestReport Trim(int limit) => Tests.Count <= limit ? this : this with { Tests = [.. Tests.Take(limit)] };
}
