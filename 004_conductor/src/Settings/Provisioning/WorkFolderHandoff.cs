namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Calisma klasoru kalemi: teslim edilen PAT, klasore sonradan yazilmak uzere.</summary>
public sealed record WorkFolderHandoff(
  int Index,
  PlannedCredential Item,
  string Token,
  string KeyId,
  DateTimeOffset ExpiresAt,
  IReadOnlyList<string> Projects,
  DateTimeOffset DeliveredAt);
