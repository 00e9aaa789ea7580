/*
 * Immutable identifier-and-kind pair; as a record it compares by value, not reference.
 */
namespace PriroTec.Conductor.Status;

public sealed record ScopeWizardSubject(string Id, string Kind);
