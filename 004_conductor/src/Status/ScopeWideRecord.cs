namespace PriroTec.Conductor.Status;

/// <summary>
/// What <c>conductor status --scope</c> produces on a multi-root workflow
/// (§3): per-step domains instead of one domain, sharing roots where several
/// steps read the same working copy, and the paths nothing measured.
/// </summary>
public sealed record ScopeWideRecord(
    string Record,
    IReadOnlyList<ScopeStepGroup> Groups,
    IReadOnlyList<ScopeSharedRoot> Shared,
    IReadOnlyList<string> Outside);

/// <summary>One step's own domain -- nothing shared with any other step.</summary>
public sealed record ScopeStepGroup(
    string Root,
    IReadOnlyList<string> Steps,
    IReadOnlyList<string> Reads);

/// <summary>
/// One working copy several steps read, each with its own projects.
/// </summary>
public sealed record ScopeSharedRoot(string Root, IReadOnlyList<string> ReadBy);
