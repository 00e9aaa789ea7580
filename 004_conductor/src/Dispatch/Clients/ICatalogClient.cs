namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>agent-config profil katalogu istemcisi (CatalogClient).</summary>
public interface ICatalogClient
{
    Task<ResolvedProfileResult> ResolveProfileAsync(ProfileSelector selector, CancellationToken cancellationToken = default);

    Task<AgentProfileListResult> ListProfilesAsync(CancellationToken cancellationToken = default);

    Task<SubjectItemListResult> ListSubjectItemsAsync(CancellationToken cancellationToken = default);
}
