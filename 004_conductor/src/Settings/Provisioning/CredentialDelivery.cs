using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>The per-item results of a delivery and the work folder hand-offs it produced.</summary>
public sealed record CredentialDelivery(
  IReadOnlyList<CredentialItemResult> Results,
  IReadOnlyList<WorkFolderHandoff> Handoffs);

/// <summary>
/// Writes the tokens of an approved delivery into the secrets and records the delivery per slot.
/// </summary>
public sealed class CredentialDeliveryWriter
{
  private readonly ISecretStore secrets;
  private readonly ICredentialSlotStore slots;
  private readonly IMachineSettingsStore machine;

  public CredentialDeliveryWriter(ISecretStore secrets, ICredentialSlotStore slots, IMachineSettingsStore machine)
  {
    this.secrets = secrets;
    this.slots = slots;
    this.machine = machine;
  }

  /// <summary>
  /// Decrypts and checks each delivered token; the secret file is updated at most once.
  /// </summary>
  public CredentialDelivery Write(CredentialPlan plan, DeviceTokenResult delivery, DeviceFlowKey key, DateTimeOffset now)
  {
    var delivered = (delivery.Items ?? Array.Empty<DeviceDeliveredItemResult>()).ToDictionary(i => i.Index);
    var excluded = (delivery.ExcludedItems ?? Array.Empty<DeviceExcludedItemResult>()).ToDictionary(i => i.Index);
    var results = new List<CredentialItemResult>(plan.Items.Count);
    var handoffs = new List<WorkFolderHandoff>();
    var writes = new List<(PlannedCredential Item, DeviceDeliveredItemResult Delivered, string Token, IReadOnlyList<string> Projects)>();
    var recorded = new List<(PlannedCredential Item, IReadOnlyList<string> Projects)>();

    for (var index = 0; index < plan.Items.Count; index++)
    {
      var item = plan.Items[index];
      if (!delivered.ContainsKey(index) && excluded.TryGetValue(index, out var kept))
      {
        // The approver excluded the item and no PAT was produced for it.
        var keptProjects = Sorted(kept.Projects);
        recorded.Add((item, keptProjects));
        results.Add(new CredentialItemResult(
          item.Slot.Key,
          item.Kind,
          kept.KeyId,
          null,
          false,
          new[]
          {
            CredentialText.Of(
              "credential.result.excluded",
              $"kalem basilmadi: onaylayanin [{string.Join(", ", keptProjects)}] projesinde yetkisi yok " +
              $"(conductor:lane ya da proje erisimi); {(kept.KeyId is null ? "PAT uretilmedi" : "mevcut PAT (" + kept.KeyId + ") degismedi")}",
              ("projects", keptProjects), ("keyId", kept.KeyId)),
          }));
        continue;
      }

      if (!delivered.TryGetValue(index, out var d))
      {
        results.Add(new CredentialItemResult(item.Slot.Key, item.Kind, null, null, false,
          new[] { CredentialText.Of("credential.result.missing", "teslimde bu kalem yok") }));
        continue;
      }

      var expires = Utc(d.ExpiresAt);
      var diff = ProjectDiff(d);
      string token;
      try
      {
        token = key.Decrypt(d.EncryptedToken);
      }
      catch (ConductorException ex)
      {
        results.Add(new CredentialItemResult(item.Slot.Key, item.Kind, d.KeyId, expires, false,
          new[] { CredentialText.Exception(ex) }) { ProjectParts = diff });
        continue;
      }

      if (CredentialSlotScopes.Denial(item.Slot, d.Scopes) is { } denial)
      {
        results.Add(new CredentialItemResult(item.Slot.Key, item.Kind, d.KeyId, expires, false, new[]
        {
          denial,
          CredentialText.Of(
            "credential.result.unwritten",
            $"PAT yazilmadi (keyId {d.KeyId} sunucuda aktif, gerekirse dashboard'dan iptal edin)",
            ("keyId", d.KeyId)),
        }) { ProjectParts = diff });
        continue;
      }

      var projects = CredentialSlotScopes.Projects(item.Slot, d.Scopes);

      if (item.Slot.Kind == CredentialSlotKind.WorkFolder)
      {
        // Work folder files are not written here; the hand-off carries everything the later write needs.
        handoffs.Add(new WorkFolderHandoff(index, item, token, d.KeyId, expires, projects, now));
        results.Add(new CredentialItemResult(item.Slot.Key, item.Kind, d.KeyId, expires, false,
          new[] { CredentialText.Of("credential.result.pending", "klasore yazim bekliyor") })
        { ProjectParts = diff });
        continue;
      }

      writes.Add((item, d, token, projects));
      results.Add(new CredentialItemResult(item.Slot.Key, item.Kind, d.KeyId, expires, true, Array.Empty<CredentialText>())
      { ProjectParts = diff });
    }

    // The secret file is replaced at most once per delivery, with all written slots in a single mutation.
    if (writes.Count > 0)
      secrets.Update(document => writes.Aggregate(document, (doc, w) => Apply(doc, w.Item, w.Token, w.Projects)));

    // The delivery trace is written only after the secret file.
    foreach (var (item, result, _, projects) in writes)
      Trace(item, projects, result.KeyId, Utc(result.ExpiresAt), now);

    foreach (var handoff in handoffs)
      Trace(handoff.Item, handoff.Projects, handoff.KeyId, handoff.ExpiresAt, handoff.DeliveredAt);

    // Excluded slots are recorded after the secret file as well, under the slot key.
    foreach (var (item, projects) in recorded)
      slots.RecordExcluded(item.Slot.Key, new CredentialExclusion(projects, now));

    if (!string.IsNullOrWhiteSpace(delivery.MachineId))
      machine.Set("credentials.machine.id", delivery.MachineId.Trim());

    return new CredentialDelivery(results, handoffs);
  }

  /// <summary>
  /// The projects the server added to or removed from a delivered item.
  /// </summary>
  internal static IReadOnlyList<CredentialText> ProjectDiff(DeviceDeliveredItemResult delivered)
  {
    var parts = new List<CredentialText>(2);
    var added = Sorted(delivered.AddedProjects);
    if (added is { Count: > 0 })
      parts.Add(CredentialText.Of("credential.result.added", "eklenen projeler: [" + string.Join(", ", added) + "]",
        ("projects", added)));

    var removed = Sorted(delivered.RemovedProjects);
    if (removed is { Count: > 0 })
      parts.Add(CredentialText.Of("credential.result.removed",
        "cikan projeler (erisimi kalkan): [" + string.Join(", ", removed) + "]",
        ("projects", removed)));

    return parts;
  }

  private static List<string> Sorted(IReadOnlyList<string>? projects)
    => (projects ?? Array.Empty<string>())
      .Where(p => !string.IsNullOrWhiteSpace(p))
      .Distinct(StringComparer.Ordinal)
      .Order(StringComparer.Ordinal)
      .ToList();

  // Recorded under the slot's key.
  private void Trace(
    PlannedCredential item,
    IReadOnlyList<string> projects,
    string keyId,
    DateTimeOffset expiresAt,
    DateTimeOffset now)
    => slots.RecordDelivered(item.Slot.Key, new DeliveredCredential(
      item.Properties.ProfileSlug,
      projects,
      item.Properties.ActorRole,
      item.Properties.SelectedScopes,
      keyId, expiresAt, now));

  // Local times are converted to UTC; any other kind is taken as UTC.
  private static DateTimeOffset Utc(DateTime value) => new(value.Kind switch
  {
    DateTimeKind.Local => value.ToUniversalTime(),
    _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
  });

  private static SecretDocument Apply(SecretDocument document, PlannedCredential item, string token,
    IReadOnlyList<string> projects)
    => item.Slot.Kind switch
    {
      CredentialSlotKind.Gateway => document.WithValue(SecretKeys.GatewayPat.Key, token),
      // When the item replaces the role parent, the role parent is cleared.
      _ => item.ReplacesRoleParent
        ? document.WithParent(item.Slot.Project, item.Slot.Role, token).WithRoleParent(item.Slot.Role, null)
        : document.WithParent(item.Slot.Project, item.Slot.Role, token),
    };
}
