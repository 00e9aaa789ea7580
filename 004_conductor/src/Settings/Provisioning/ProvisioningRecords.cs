using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Properties of the credential profile that is set up after delivery.</summary>
public sealed record CredentialProperties(
  string ProfileSlug,
  IReadOnlyList<string> Projects,
  string ActorRole,
  IReadOnlyList<string> SelectedScopes);

/// <summary>
/// A credential from the request that is to be written into the secrets.
/// </summary>
public sealed record PlannedCredential(CredentialSlot Slot, string Kind, CredentialProperties Properties,
  string? KeyId, IReadOnlyList<CredentialText> ReasonParts, IReadOnlyList<string> OtherActiveKeyIds)
{
  /// <summary>The reason parts joined into one text.</summary>
  public string Reason => CredentialText.Join(ReasonParts, "; ");

  /// <summary>
  /// Whether this credential replaces the role's parent credential.
  /// </summary>
  public bool ReplacesRoleParent { get; init; }

  public IReadOnlyList<string> ReplacedProjects { get; init; } = Array.Empty<string>();

  public int? LifetimeSeconds { get; init; }
}
