namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Store dosyasinin okunma durumu, belgesi ve (varsa) okunamama nedeni.</summary>
public sealed record SecretStoreReading(SecretStoreState State, SecretDocument Document, string? Reason)
{
    public string? ReasonCode { get; init; }
}
