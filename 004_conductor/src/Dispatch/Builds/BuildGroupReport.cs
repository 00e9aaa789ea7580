namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>A page of grouped totals plus the whole-window figures.</summary>
/// <param name="Groups">This page's per-group totals.</param>
/// <param name="Total">The group count for the window — counted before the skip/take.</param>
/// <param name="Offset">The <c>offset</c> this page started at.</param>
/// <param name="Limit">The limit this page was clamped to.</param>
/// <param name="NextOffset">The <c>offset</c> to pass on the next call for the next page, or <c>null</c> on the last page.</param>
/// <param name="Filter">The filter echoed back.</param>
/// <param name="Sort">The <c>sort</c> echoed back.</param>
/// <param name="Jobs">The number of jobs considered.</param>
/// <param name="RunMs">The sum of those jobs' recorded <c>runMs</c>, in milliseconds.</param>
/// <param name="Note">The read's caveats.</param>
public sealed record BuildGroupReport(
  System.Collections.Generic.IReadOnlyList<BuildGroupTotal> Groups,
  int Total,
  int Offset,
  int Limit,
  int? NextOffset,
  BuildGroupFilter? Filter,
  string Sort,
  int Jobs,
  long RunMs,
  string Note
);
