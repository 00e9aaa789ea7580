namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Store dosyasinin okunma durumu.</summary>
public enum SecretStoreState
{
    Missing,
    Readable,
    Unreadable,
}
