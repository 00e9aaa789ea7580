/*
 * Immutable value record of per-project results; Commit is nullable and may be absent, unlike the
 * other fields.
 */
namespace PriroTec.Conductor.Status;

public sealed record ScopeApplyReport(string Project, string ClonePath, string Branch, string? Commit, string Diff, string Next);
