namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Role gore parent profil katalogu.</summary>
public interface IParentProfileCatalog
{
    Task<ParentProfileCatalogRead> ReadAsync(CancellationToken cancellationToken);
}
