namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>The aggregated totals for one task's jobs within a task-grouped read: how many jobs the task ran, the summed <c>runMs</c> /
/// <c>queueWaitMs</c>, how many carried a <c>runMs</c>, the count per outcome, the newest finish time, and its per-phase breakdown.</summary>
/// <param name="Project">The task's platform-project reference.</param>
/// <param name="TaskNumber">The task's number.</param>
/// <param name="TaskRef">The task's combined display ref.</param>
/// <param name="Jobs">The number of jobs the task ran in the window.</param>
/// <param name="RunMs">The sum of those jobs' recorded active-work time, in milliseconds.</param>
/// <param name="QueueWaitMs">The sum of those jobs' recorded queue dwell, in milliseconds.</param>
/// <param name="TimedJobs">How many of those jobs carried a recorded <c>runMs</c>.</param>
/// <param name="Outcomes">The count per outcome bucket among those jobs.</param>
/// <param name="LastFinishedAt">The task's newest finish time.</param>
/// <param name="Phases">The task's per-phase roll-up.</param>
public sealed record BuildTaskTotal(
  string Project,
  int TaskNumber,
  string TaskRef,
  BuildGroupJobs Jobs,
  long RunMs,
  long QueueWaitMs,
  int TimedJobs,
  BuildStatsVolume Outcomes,
  DateTimeOffset? LastFinishedAt,
  IReadOnlyList<BuildGroupTotal> Phases
);

/// <summary>A page of task-grouped totals plus the whole-window figures. Mirrors <see cref="BuildGroupReport" />'s pagination shape.</summary>
/// <param name="Tasks">This page's tasks.</param>
/// <param name="Total">The match count for the window — counted before the skip/take.</param>
/// <param name="Offset">The offset this page started at.</param>
/// <param name="Limit">The limit this page was clamped to.</param>
/// <param name="NextOffset">The <c>offset</c> to pass on the next call for the next page, or <c>null</c> on the last page.</param>
/// <param name="Filter">The filter echoed back.</param>
/// <param name="Sort">The sort echoed back.</param>
/// <param name="Jobs">The number of jobs considered.</param>
/// <param name="RunMs">The sum of those jobs' recorded <c>runMs</c>, in milliseconds.</param>
/// <param name="Note">The read's caveats.</param>
public sealed record BuildTaskGroupReport(
  IReadOnlyList<BuildTaskTotal> Tasks,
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
