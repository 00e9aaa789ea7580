/*
 * Immutable records carry a scope app wizard's data: candidate uses with a reference, chosen uses
 * with an origin, blockers with a subject, goto target and text, and the request a caller sends.
 * Records compare by value, so two instances with equal members are equal.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Status;

public sealed record ScopeAppWizardUseCandidate(
    string Area,
    string Label,
    string About,
    IReadOnlyList<string> Scopes,
    bool Used,
    ScopeAppWizardReference Reference);

public sealed record ScopeAppWizardReference(
    string State,
    IReadOnlyList<string> From,
    string Why,
    IReadOnlyList<string> Unread);

public sealed record ScopeAppWizardUse(
    string Area,
    IReadOnlyList<string> Scopes,
    string Origin);

public sealed record ScopeAppWizardBlocker(
    string Subject,
    string Goto,
    ScopeText Text)
{
    public const string ProjectWizard = "$proje";
    public const string Panel = "$panel";
}

/// <summary>
/// Only Project and App are required; every choice list, BaseCommit and CommitMessage default to
/// null, so callers can leave any of them out.
/// </summary>
public sealed record ScopeAppWizardRequest(
    string Project,
    string App,
    IReadOnlyList<ScopeAppWizardRootChoice>? Roots = null,
    IReadOnlyList<ScopeAppWizardReadChoice>? Reads = null,
    IReadOnlyList<ScopeAppWizardStepChoice>? Steps = null,
    IReadOnlyList<ScopeAppWizardDefaultChoice>? Defaults = null,
    string? BaseCommit = null,
    string? CommitMessage = null,
    IReadOnlyList<ScopeAppWizardUseChoice>? Uses = null,
    IReadOnlyList<ScopeWizardDropChoice>? Drops = null);
