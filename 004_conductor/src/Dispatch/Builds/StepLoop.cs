namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Bir olcumun adim dongusu boyunca tasinan durum.</summary>
public sealed class StepLoop
{
    /// <summary>Bagimliliklari kurulmus npm proje yollari.</summary>
    public HashSet<string> Prepared { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool ToolsRestored { get; set; }

    public bool ReporterRan { get; set; }

    public TestCounts? Totals { get; set; }
}
