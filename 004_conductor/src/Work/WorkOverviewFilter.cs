namespace PriroTec.Conductor.Work;

// Is panosu gorunumleri: varsayilan, ajanli satirlar, kabul bekleyen talepler.
public static class WorkOverviewFilter
{
    public const string Default = "acik";
    public static readonly IReadOnlyList<string> All = [Default, "ajanli", "kabul-bekleyen"];
}
