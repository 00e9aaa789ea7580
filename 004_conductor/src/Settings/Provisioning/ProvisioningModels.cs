using System.Security.Cryptography;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>
/// A credential skipped during organization planning — the slot cannot be planned without operator
/// input (an MCP descriptor with multiple env/header/arg candidates).
/// </summary>
public sealed record SkippedCredential(
    string Slot,
    IReadOnlyList<CredentialText> ReasonParts)
{
    /// <summary>The reason parts joined with "; ".</summary>
    public string Reason => CredentialText.Join(ReasonParts, "; ");
}

/// <summary>
/// The per-machine <see cref="CredentialPlan"/> derived from the master config: the
/// <see cref="PlannedCredential"/> items and the skipped credentials.
/// </summary>
public sealed record CredentialPlan(
    string MachineId,
    string MachineIdSource,
    string Hostname,
    string Platform,
    IReadOnlyList<PlannedCredential> Items,
    IReadOnlyList<SkippedCredential> Skipped);

/// <summary>
/// Describes which asset <c>lease request</c> targeted: a project, a work folder, or (when both
/// are null) the machine-level asset.
/// </summary>
public sealed record CredentialFlowEntry
{
    /// <summary>Lease the machine-level credential, neither a project nor a work folder.</summary>
    public static readonly CredentialFlowEntry Machine = new(null, null);

    public string? Project { get; }
    public WorkFolder? Folder { get; }

    private CredentialFlowEntry(string? project, WorkFolder? folder)
    {
        Project = project;
        Folder = folder;
    }

    /// <summary>Lease a project-level credential under the project slug.</summary>
    public static CredentialFlowEntry ForProject(string project)
    {
        return new CredentialFlowEntry(
            CredentialSlot.Slug(project, "credential.slot.project.invalid", "proje"),
            null);
    }

    /// <summary>Lease a work-folder-level credential.</summary>
    public static CredentialFlowEntry ForWorkFolder(WorkFolder folder) => new(null, folder);
}
