namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Bir penceredeki adim sayisi, medyan suresi ve medyan test sayisi.</summary>
public sealed record BuildDurationWindowStats(int Jobs, long MedianDurationMs, long MedianTests);
