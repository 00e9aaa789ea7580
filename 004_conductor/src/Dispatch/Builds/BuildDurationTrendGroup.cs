namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>(proje, adim) grubunun iki penceresi, artis orani, bulgu ve en cok buyuyen siniflar.</summary>
public sealed record BuildDurationTrendGroup(
    string Project,
    string Step,
    BuildDurationWindowStats? Current,
    BuildDurationWindowStats? Previous,
    double? Growth,
    bool Finding,
    IReadOnlyList<BuildClassGrowth> GrowingClasses);
