using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Provisioning;

namespace PriroTec.Conductor.Settings;

/// <summary>The two request bodies the work-folder <b>endpoint</b> seam reads (<see cref="WorkFolderEndpoints"/>)
/// and the endpoint→service results its helpers pass around (WorkFolderSaved/Readiness).</summary>
/// <remarks>The folder body the panel posts.
/// <c>Surfaces</c> carries the opt-in surface vocabulary ("tts").
/// <c>CoordinatorMcp</c> opts into the coordinator MCP and its PAT — a
/// credential, so off by default; null counts as off.
/// <c>PatLifetimeSeconds</c> sizes the minted key.
/// <c>SelectedScopes</c> is the grant's lane-visibility selection.</remarks>
public sealed record WorkFolderBody(
    string? Path, string? Editor, IReadOnlyList<string>? Projects, string? Role,
    IReadOnlyList<string>? Surfaces, bool? CoordinatorMcp, int? PatLifetimeSeconds,
    IReadOnlyList<string>? SelectedScopes = null);

/// <remarks>Per-step convergence request: the panel
/// chooses WHICH steps run, so an action click can never sweep an unrelated step along.</remarks>
public sealed record WorkFolderSyncBody(IReadOnlyList<string>? Steps);

/// <summary>The saved folder plus the save's structured warnings — each warning is one
/// <see cref="CodedPart"/>; <c>Warnings</c> is derived from those parts.</summary>
public sealed record WorkFolderSaved(
    WorkFolder Folder, IReadOnlyList<CodedPart> WarningParts)
{
    /// <summary>Well-known warning slot of the owning response, kept as a constant
    /// so every reader names the slot the same way.</summary>
    public const string WarningsSlot = "warnings";

    /// <summary>The save's warning texts — derived from the structured parts.</summary>
    public IReadOnlyList<string> Warnings =>
        WarningParts.Select(p => p.Text).ToList();
}

/// <summary>Report from the Desktop readiness check:
/// <c>Warning</c> is the operator-facing reason, null when there is nothing to report.</summary>
/// <remarks><c>Warning</c> is derived from <c>WarningText</c>.</remarks>
public sealed record WorkFolderReadiness(CredentialText? WarningText)
{
    /// <summary>The structured reason's English rendering.</summary>
    public string? Warning => WarningText?.Text;
}
