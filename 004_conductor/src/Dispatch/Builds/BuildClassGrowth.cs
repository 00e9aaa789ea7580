namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Bir test sinifinin iki pencere arasindaki medyan sure artisi.</summary>
public sealed record BuildClassGrowth(string Class, long PreviousMs, long CurrentMs, long DeltaMs);
