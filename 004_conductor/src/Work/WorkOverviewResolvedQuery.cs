namespace PriroTec.Conductor.Work;

// Varsayilanlari uygulanmis, dogrulanmis is panosu sorgusu.
public sealed record WorkOverviewResolvedQuery(string Filter, string Sort, int Offset, int Limit);
