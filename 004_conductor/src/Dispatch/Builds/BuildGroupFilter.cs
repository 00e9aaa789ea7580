namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Sort orders accepted by <c>logs --group</c>.</summary>
public static class BuildGroupSort
{
    /// <summary>By when the run ran most recently.</summary>
    public const string Run = "run";

    /// <summary>By when the group last finished.</summary>
    public const string Finished = "finished";

    /// <summary>The accepted values.</summary>
    public static readonly IReadOnlyList<string> All = [Run, Finished];
}

/// <summary>
/// Criteria for grouping the build ledger, mapped straight onto
/// <c>logs --group</c>'s flags.
/// </summary>
public sealed record BuildGroupFilter(
    string? Project = null,
    DateTimeOffset? Since = null,
    DateTimeOffset? Until = null)
{
    /// <summary>The per-job filter for the group's page of jobs.</summary>
    public BuildJobFilter Jobs => new(Project: Project, Since: Since, Until: Until);
}

/// <summary>
/// The job counts of one build group: how many dispatches opened the build,
/// and how many joined one already running.
/// </summary>
public sealed record BuildGroupJobs(int Opened, int Shared);

/// <summary>
/// The combined cost of one build — the ledger page's collapsed group row —
/// summed over its jobs.
/// </summary>
public sealed record BuildGroupTotal(
    string Project,
    int TaskNumber,
    int PhaseNumber,
    string TaskRef,
    BuildGroupJobs Jobs,
    /// <summary>Total agent run time across the jobs that report it.</summary>
    long RunMs,
    /// <summary>Total queue wait across the same jobs.</summary>
    long QueueWaitMs,
    /// <summary>How many of the jobs report run and wait.</summary>
    int TimedJobs,
    BuildStatsVolume Outcomes,
    /// <summary>When the group last finished, UTC; <c>null</c> when none has.</summary>
    DateTimeOffset? LastFinishedAt);
