namespace PriroTec.Conductor.Settings;

/// <summary>Cozulen ayarin geldigi yer: makine ayari, yapilandirma ya da hicbiri.</summary>
public enum SettingSource
{
    None,
    Settings,
    Config,
}
