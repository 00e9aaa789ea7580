namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Bir teslim kaleminin sonucu: yazildi mi, neden, sunucunun degistirdigi projeler.</summary>
public sealed record CredentialItemResult(
  string Slot,
  string Kind,
  string? KeyId,
  DateTimeOffset? ExpiresAt,
  bool Written,
  IReadOnlyList<CredentialText> ReasonParts)
{
  public IReadOnlyList<CredentialText> ProjectParts { get; init; } = Array.Empty<CredentialText>();
}
