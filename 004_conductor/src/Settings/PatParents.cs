using PriroTec.Conductor.Settings.Provisioning;

namespace PriroTec.Conductor.Settings;

/// <summary>Closed masked PAT-parent status codes used instead of exception text.</summary>
public static class PatParentsStatusCodes
{
    /// <summary>PAT parents file exists but cannot be read or parsed.</summary>
    public const string Unreadable = "pat.parents.status.unreadable";

    /// <summary>Ordered closed set for contract assertions and clients sharing the vocabulary.</summary>
    public static readonly IReadOnlyList<string> All = [Unreadable];
}

/// <summary>Configured state for one provision role pin.</summary>
/// <param name="Role">Closed role wire value.</param>
/// <param name="Configured">True when that role has a parent project configured.</param>
public sealed record PatParentRoleStatus(string Role, bool Configured);

/// <summary>One project target with its per-role configured map.</summary>
/// <param name="Project">Parent project path as stored in pat-parents.json.</param>
/// <param name="Roles">Roles that have configured parents for this project.</param>
public sealed record PatParentProjectStatus(string Project, IReadOnlyList<PatParentRoleStatus> Roles);

/// <summary>A role's configured parent plus any unsuffixed legacy projects still mapped for it.</summary>
/// <param name="Role">Closed role wire value.</param>
/// <param name="Configured">True when the role parent is configured.</param>
/// <param name="LegacyProjects">
/// Unsuffixed root-key projects where role is "developer". A request for a suffixed developer id does not
/// read another developer parent, so a non-empty value means that parent must be added explicitly. Always
/// empty for non-developer roles.
/// </param>
public sealed record PatParentRoleSlotStatus(string Role, bool Configured, IReadOnlyList<string> LegacyProjects);

/// <summary>Masked PAT parents readiness view (role map only; never secret text).</summary>
/// <param name="Found">Parents file path is non-blank.</param>
/// <param name="Readable">File exists and parses as a project-to-role map.</param>
/// <param name="Reason">Short masked explanation that never contains secret text.</param>
/// <param name="Projects">Configured project paths and role availability flags.</param>
/// <param name="RoleParents">Configured role availability independent of project.</param>
/// <param name="ReasonCode">
/// Closed <see cref="PatParentsStatusCodes"/> value for stable client branching. Null only where status text
/// is the entire condition.
/// </param>
/// <param name="ReasonParams">Non-secret context for the reason.</param>
/// <param name="CatalogReasonParts">Optional already-catalog-projected label/definition pairs.</param>
public sealed record PatParentsStatusView(
    bool Found,
    bool Readable,
    string Reason,
    IReadOnlyList<PatParentProjectStatus> Projects,
    IReadOnlyList<PatParentRoleSlotStatus> RoleParents,
    string? ReasonCode = null,
    IReadOnlyDictionary<string, object?>? ReasonParams = null,
    IReadOnlyList<CredentialText>? CatalogReasonParts = null);
