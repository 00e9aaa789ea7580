namespace PriroTec.Conductor.Status;

using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;

/// <summary>Sihirbazin bir app icin hesapladigi gorunum.</summary>
public sealed record ScopeAppWizardResult(
    string Project,
    string App,
    string CheckoutPath,
    string Head,
    DateTimeOffset MeasuredAt,
    ScopeText Unmeasured,
    IReadOnlyList<string> PanelScopes,
    bool Migrated,
    IReadOnlyList<ScopeAppWizardArea> Areas,
    ScopeAppWizardUses Uses,
    IReadOnlyList<ScopeWizardSubject> Pending,
    IReadOnlyList<ScopeAppWizardBlocker> Blockers);
