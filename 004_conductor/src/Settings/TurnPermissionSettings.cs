/*
 * Defines immutable results for turn permission settings: a saved rule with its coded warnings,
 * and a view grouping an optional permission mode, three entry lists and rules.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Permissions;
using PriroTec.Conductor.Projects;

namespace PriroTec.Conductor.Settings;

public sealed record TurnPermissionRuleSaved(
    TurnPermissionRule Rule,
    IReadOnlyList<CodedText> WarningTexts)
{
    /// <summary>
    /// Builds a new list of each warning's Text on every read, in WarningTexts order.
    /// </summary>
    public IReadOnlyList<string> Warnings =>
        WarningTexts.Select(w => w.Text).ToList();
}

public sealed record TurnPermissionsView(
    string? PermissionMode,
    IReadOnlyList<TurnPermissionEntry> Allowed,
    IReadOnlyList<TurnPermissionEntry> DoAllowed,
    IReadOnlyList<TurnPermissionEntry> Disallowed,
    IReadOnlyList<TurnPermissionRule> Rules);
