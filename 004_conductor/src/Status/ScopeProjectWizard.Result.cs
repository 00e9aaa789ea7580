using System.Text.Json;
using PriroTec.Conductor;

namespace PriroTec.Conductor.Status;

/// <summary>
/// One project's measured content state for the managed-project Status wizard:
/// the checkout and its head, when it was measured, the per-app rows, the
/// shareable areas, the root files, unregistered and unowned content, and the
/// pending subjects.
/// </summary>
/// <remarks>
/// Value-equal like the other records of its family. <see cref="FirstRun"/>,
/// <see cref="Preparation"/> and <see cref="UnownedDirs"/> are optional and default to null.
/// </remarks>
public sealed record ScopeProjectWizardResult(
    string Project,
    string CheckoutPath,
    string Head,
    DateTimeOffset MeasuredAt,
    ScopeText Why,
    IReadOnlyList<ScopeProjectWizardApp> Apps,
    IReadOnlyList<ScopeProjectWizardShared> Shared,
    ScopeProjectWizardRootFiles RootFiles,
    IReadOnlyList<ScopeProjectWizardUnregistered> Unregistered,
    IReadOnlyList<ScopeWizardSubject> NextSubject,
    string? FirstRun = null,
    IReadOnlyList<ScopeAppWizardResult>? Preparation = null,
    IReadOnlyList<ScopeProjectWizardUnownedDir>? UnownedDirs = null);

/// <summary>
/// One app's row in the wizard: its content <see cref="State"/>, what it still
/// <see cref="Needs"/>, and the panel lines to show for it.
/// </summary>
public sealed record ScopeProjectWizardApp(
    string App,
    string State,
    IReadOnlyList<ScopeAppWizardBlocker> Needs,
    IReadOnlyList<ScopeText> PanelItems);

/// <summary>
/// One shareable-area row of the wizard: the area, whether it is shared now,
/// whether it is preselected, its optional label and description, and its users.
/// </summary>
public sealed record ScopeProjectWizardShared(
    string Area,
    bool Current,
    bool Locked,
    string? Label,
    string? About,
    IReadOnlyList<string> Users);
