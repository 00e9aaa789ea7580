/*
 * Serves the credential-profile HTTP routes: it starts machine or per-project provisioning flows,
 * reports the current flow, and lists, replaces or deletes slot and parent-role mappings. Flow
 * routes delegate to CredentialProvisioningService and shape its result through View, so every
 * flow response has the same field layout. Mapping routes pass keys through
 * CredentialProfileMap.Validate before touching ICredentialSlotStore, so reads and writes use the
 * resolved key. Parent-role keys are re-resolved against the parent profile catalog when they are
 * listed or deleted, and the response carries candidates and a reason alongside the mapping.
 */
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>PUT gövdesi: profil slug’ı ve aktör rolü.</summary>
public sealed record CredentialMappingBody(string ProfileSlug, string ActorRole);

/// <summary>Akış başlatma gövdesi: isteğe bağlı slot listesi.</summary>
public sealed record CredentialFlowBody(IReadOnlyList<string> Slots);

/// <summary>Kimlik profili kurulum route’ları (<c>/api/settings/credential-profiles…</c>).</summary>
public static class CredentialProvisioningEndpoints
{
    /// <summary>POST /api/settings/credential-profiles/machine — yerel makine (seatsiz) profil akışı.</summary>
    public static async Task<IResult> PostMachineFlow(
        CredentialFlowBody? body, CredentialProvisioningService service, CancellationToken ct)
    {
        // A missing body passes null slots to the service rather than an empty list, so the
        // service alone decides what an unspecified slot selection means.
        var flow = await service.StartAsync(CredentialFlowEntry.Machine, body?.Slots, ct);
        // View flattens the flow into the API contract; the project route below returns the same
        // shape.
        return Results.Ok(View(flow));
    }

    /// <summary>POST /api/settings/credential-profiles/seats/{project:seatref}/flow — seatlı profil akışı.</summary>
    public static async Task<IResult> PostProjectFlow(
        string project, CredentialFlowBody? body, CredentialProvisioningService service, CancellationToken ct)
    {
        var flow = await service.StartAsync(CredentialFlowEntry.ForProject(project), body?.Slots, ct);
        return Results.Ok(View(flow));
    }

    /// <summary>GET /api/settings/credential-profiles — aktif akışın anlık durumu ({ flow: null } yoksa).</summary>
    public static IResult GetStatus(CredentialProvisioningService service)
    {
        // Current is read once so the null check and View act on the same snapshot.
        var flow = service.Current;
        // An idle service still answers 200, with flow set to null inside the wrapper object.
        return Results.Ok(new { flow = flow == null ? null : View(flow) });
    }

    /// <summary>GET /api/settings/credential-profiles/mappings — slot başına profil eşlemeleri.</summary>
    public static async Task<IResult> GetMappings(
        ICredentialSlotStore store, IMachineSettingsStore machine,
        ILaneSeatStore lanes, ISecretStore secrets, IParentProfileCatalog catalog, CancellationToken ct)
    {
        // The catalog is read once and shared by every parent resolution below.
        var catalogRead = await catalog.ReadAsync(ct);
        // Only the ParentRoles half is trimmed and lowercased; the ordinal Distinct and Order
        // merge the two sources by exact spelling and sort them byte-wise.
        var roles = ParentRoles(lanes, secrets.Load())
            .Concat(ResolvableParentRoles.Of(store.ListMappings(), catalogRead))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // Resolutions follow the sorted role order, so the parents array comes out in ascending
        // role order.
        var resolutions = roles.Select(role => CredentialProfileMap.ResolveParent(role, null, catalogRead)).ToList();
        // envDefaults lists the two fixed defaults first, then each parent's resolved mapping;
        // OfType drops the null mappings of unresolved parents.
        return Results.Ok(new
        {
            mappings = store.ListMappings(),
            envDefaults = new[] { "gateway", "work-folder" }.Select(CredentialProfileMap.Default)
              .Concat(resolutions.Select(p => p.Mapping).OfType<CredentialProfileMapping>()),
            parents = resolutions.Select(p => new
            {
                key = p.Key,
                role = p.Role,
                mapping = p.Mapping,
                candidates = p.Candidates,
                reasonParts = ReasonParts(p)
            }),
            slots = store.ListSlots(),
            machineId = machine.Get("credentials.machine.id")
        });
    }

    /// <summary>
    /// Gathers roles from enabled lane seats, from per-project PAT parents and from global PAT
    /// parents. Blank roles are dropped and the rest are trimmed and lowercased, so " Reviewer "
    /// and "reviewer" collapse into one "reviewer" entry.
    /// </summary>
    internal static IReadOnlyList<string> ParentRoles(ILaneSeatStore lanes, SecretDocument document)
    {
        // A null PatParents is replaced with the empty instance so the project and role lookups
        // below do not throw.
        var pat = document.PatParents ?? SecretPatParents.Empty;
        // Ebeveyn rolleri tek normalize kuralıyla (trim+lowercase) toplanır.
        return lanes.Load().Seats.Where(s => !s.IsDisabled).Select(s => s.EffectiveRole)
            .Concat(pat.Projects.Values.SelectMany(roles => roles.Keys))
            .Concat(pat.Roles.Keys)
            .Where(role => !string.IsNullOrWhiteSpace(role)).Select(role => role.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>PUT /api/settings/credential-profiles/mappings/{key} — eşlemeyi tam değiştirir; key: slot key veya ebeveyn rolü.</summary>
    public static IResult PutMapping(string key, CredentialMappingBody body, ICredentialSlotStore store)
    {
        // Validate returns the normalized key, so the write and the read-back use resolvedKey
        // rather than the raw route value.
        var (resolvedKey, profile, role) = CredentialProfileMap.Validate(key, body.ProfileSlug, body.ActorRole);
        store.SetMapping(resolvedKey, profile, role);
        // The response is read back from the store, so it reflects what was actually persisted.
        return Results.Ok(store.FindMapping(resolvedKey));
    }

    /// <summary>DELETE /api/settings/credential-profiles/mappings/{key} — eşlemeyi yazan koda döndürür (kural yoksa 404).</summary>
    public static async Task<IResult> DeleteMapping(
        string key, ICredentialSlotStore store, IParentProfileCatalog catalog, CancellationToken ct)
    {
        // Validate is called only to normalize the key; the profile and role arguments just
        // satisfy its signature, and only Item1 is kept.
        var resolved = CredentialProfileMap.Validate(key, "-", null).Item1;
        // A key without a stored mapping ends in a not-found error instead of a success response.
        if (!store.DeleteMapping(resolved))
            throw ConductorException.NotFound("credential.mapping.not.found",
                $"'{resolved}' icin yazilmis esleme yok.");
        // ParentRole gives null for slot keys; a slot key answers with the built-in default
        // mapping for that key.
        var parent = CredentialProfileMap.ParentRole(resolved);
        if (parent == null) return Results.Ok(new { cleared = true, key = resolved, mapping = CredentialProfileMap.Default(resolved) });
        // Ebeveyn anahtarı silindi → yanıt yeniden çözümleme + gerekçe içerir.
        var resolution = CredentialProfileMap.ResolveParent(parent, null, await catalog.ReadAsync(ct));
        // For a parent key the role is re-resolved against the current catalog, so the response
        // shows what now applies, with its candidates and reason parts.
        return Results.Ok(new { cleared = true, key = resolved, mapping = resolution.Mapping, candidates = resolution.Candidates, reasonParts = ReasonParts(resolution) });
    }

    /// <summary>Çözümleme gerekçesinin parçalı metni (boş gerekçe → boş liste; panel yerelleştirir).</summary>
    static IReadOnlyList<CredentialText> ReasonParts(ParentMappingResolution parent)
        => parent.Reason is { } reason ? [reason] : [];

    /// <summary>Akış nesnesini API yanıtına çevirir (alan adları API kontratıdır).</summary>
    internal static object View(CredentialFlowView flow) => new
    {
        id = flow.Id,
        status = flow.Status,
        userCode = flow.UserCode,
        verificationUri = flow.VerificationUri,
        verificationUriComplete = flow.VerificationUriComplete,
        startedAt = flow.StartedAt,
        expiresAt = flow.ExpiresAt,
        finishedAt = flow.FinishedAt,
        plan = new
        {
            machineId = flow.MachineId ?? flow.Plan.MachineId,
            machineIdSource = flow.Plan.MachineIdSource,
            hostname = flow.Plan.Hostname,
            platform = flow.Plan.Platform,
            items = flow.Plan.Items.Select(i => new
            {
                key = i.Slot.Key,
                kind = i.Kind,
                keyId = i.KeyId,
                profileSlug = i.Properties.ProfileSlug,
                projects = i.Properties.Projects,
                serverResolvesProjects = i.Slot.ServerResolvesProjects,
                actorRole = i.Properties.ActorRole,
                selectedScopes = i.Properties.SelectedScopes,
                reason = i.Reason,
                reasonParts = i.ReasonParts,
                otherActiveKeyIds = i.OtherActiveKeyIds,
                replacedProjects = i.ReplacedProjects,
                lifetimeSeconds = i.LifetimeSeconds
            }),
            skipped = flow.Plan.Skipped
        },
        results = flow.Results,
        workFolderSteps = flow.WorkFolderSteps?.Select(s => new { step = s.Step, status = s.Status, detail = s.Detail, detailParts = s.DetailParts }),
        // Panel sabit metne değil kodlu hata çiftine göre gösterir.
        errorCode = flow.ErrorCode,
        errorParams = flow.ErrorParams,
        error = flow.Error,
        lastPollError = flow.LastPollError,
        lastPollErrorCode = flow.LastPollErrorCode,
        lastPollErrorParams = flow.LastPollErrorParams
    };
}
