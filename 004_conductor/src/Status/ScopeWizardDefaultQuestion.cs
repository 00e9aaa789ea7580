/*
 * Immutable data for one scope: its candidates, optional current and preselected values, and a
 * reason.
 */
namespace PriroTec.Conductor.Status;

public sealed record ScopeWizardDefaultQuestion(
    string Scope,
    IReadOnlyList<string> Candidates,
    string? Current,
    string? Preselected,
    ScopeText Reason);
