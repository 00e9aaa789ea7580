namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>
/// Store okuma kusurlarinin kararli kodlari.
/// </summary>
public static class SecretStoreReasonCodes
{
    public const string Crypto = "secret.store.reason.crypto";
    public const string Json = "secret.store.reason.json";
    public static readonly IReadOnlyList<string> All = [Crypto, Json];
}
