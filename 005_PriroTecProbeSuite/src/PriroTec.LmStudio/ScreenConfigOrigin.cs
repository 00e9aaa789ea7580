namespace PriroTec.LmStudio;

/// <summary>Ekranin kullandigi disk config'inin nereden secildigi.</summary>
public enum ScreenConfigOrigin
{
    AutoResolved,
    CatalogPin,
    CatalogUnreadable,
}
