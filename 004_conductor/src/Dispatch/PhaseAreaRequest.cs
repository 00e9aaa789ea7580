namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The facts one phase dispatch asks the area resolution about, gathered in a single place: the project, task and
/// phase keys, the app/module/scope the dispatch files under, and the area the caller gave, if any.
/// </summary>
public sealed record PhaseAreaRequest(
    string Project, int TaskNumber, int PhaseNumber, string App, string Module,
    string Scope, string? Given = null);
