namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Gateway PAT profil katalogu istemcisi.</summary>
public interface IPatProfileCatalogClient
{
    Task<IReadOnlyList<IdentityPatProfile>> ListProfilesAsync(CancellationToken cancellationToken);
}
