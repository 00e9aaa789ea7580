namespace PriroTec.Conductor.Dispatch;

// The area a single phase of a task is pinned to. One row per (Project, TaskNumber, PhaseNumber),
// so two phases of the same task can sit in different areas at once.

public sealed record PhaseAreaChoice(
    string Project,
    int    TaskNumber,
    int    PhaseNumber,
    string AreaKey,
    string DispatchId,         // the dispatch this choice feeds.
    string ChosenBy,
    DateTimeOffset ChosenAt,   // stored as TEXT, UTC ISO 8601 ("O").
    string DefaultOutcome);
