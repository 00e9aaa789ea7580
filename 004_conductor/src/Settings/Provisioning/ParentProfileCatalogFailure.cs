namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Parent profil katalogunun okunamama nedeni.</summary>
public enum ParentProfileCatalogFailure
{
    GatewayMissing,
    Identity,
}
