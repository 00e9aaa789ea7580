namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Cozulen secret'in geldigi yer.</summary>
public enum SecretSource
{
    None,
    Store,
    Config,
}
