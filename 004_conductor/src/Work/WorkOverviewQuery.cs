namespace PriroTec.Conductor.Work;

// Is panosu sorgusu, istekte geldigi gibi.
public sealed record WorkOverviewQuery(string? Filter, string? Sort, int? Offset, int? Limit);
