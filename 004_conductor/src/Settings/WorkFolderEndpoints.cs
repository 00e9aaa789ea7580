using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Provisioning;

namespace PriroTec.Conductor.Settings;

/// <summary>The work-folder endpoint seam: what the panel reads and writes.
/// Static handler methods. The role record always travels the same way: to disk first, then into
/// memory — a panel still on the page after a reset never shows a key id for a file that forgot it.</summary>
public static class WorkFolderEndpoints
{
    // ---- views (the shapes the panel renders) ----

    /// <summary>Options for the settings page, plus the saved folders, plus — when a Desktop entry
    /// was saved — where the coordinator config lives right now and which entry it holds.</summary>
    public static async Task<IResult> Get(
        WorkFolderService service, ICredentialSlotStore slots, CancellationToken ct)
    {
        var all = service.List();
        var desktop = all.FirstOrDefault(f => f.IsDesktop);

        object? desktopView = desktop is null ? null : await DesktopView(desktop, service, slots, ct);

        return Results.Ok(new
        {
            folders = all.Where(f => !f.IsDesktop).Select(f => FolderView(f, slots)),
            desktop = desktopView,
            editors = WorkFolderService.Editors,
            desktopTarget = "claude-desktop",
            surfaces = WorkFolderService.Surfaces,
            desktopSurfaces = WorkFolderService.DesktopSurfaces,
            syncSteps = WorkFolderApplyService.SyncSteps,
            // The closed set of lane-visibility scopes a folder's grant may carry.
            selectableScopes = WorkFolderService.SelectableScopes,
            derivedScopes = WorkFolderService.DerivedScopes,
            // The editors a panel offers the coordinator-config toggle for, so the panel
            // does not hardcode one host.
            coordinatorEditors = WorkFolderService.CoordinatorEditors,
            patLifetimes = new
            {
                defaultSeconds = 43200,
                minSeconds = 60,
                maxSeconds = 31536000,
            },
        });
    }

    /// <summary>Save a new folder and return it with the save's warnings.</summary>
    public static async Task<IResult> Post(WorkFolderBody body, WorkFolderService service, ICredentialSlotStore slots, CancellationToken ct)
    {
        var saved = await Save(null, body, service, ct);
        return Results.Ok(SavedView(saved, slots));
    }

    public static async Task<IResult> Put(int id, WorkFolderBody body, WorkFolderService service, ICredentialSlotStore slots, CancellationToken ct)
    {
        var saved = await Save(id, body, service, ct);
        return Results.Ok(SavedView(saved, slots));
    }

    public static async Task<IResult> Delete(
        int id, WorkFolderService service, AgentCredentialService credentials, ICredentialSlotStore slots, CancellationToken ct)
    {
        var folder = service.Require(id);
        service.Delete(id);

        // Revoke server-side too, while the key identity is still readable off the row.
        // The coordinator's PAT is reusable until expiry, so forgetting the folder
        // without this would leave a live credential behind.
        KeyRevocation? revocation = null;
        if (!string.IsNullOrEmpty(folder.KeyId))
        {
            // A device-flow coordinator key cannot be revoked by the conductor (the user's own
            // session revokes it). Say exactly that instead of an authentication error that
            // reads like the conductor's token is bad.
            revocation = slots.FindSlot(CredentialSlot.WorkFolderKey(id))?.Delivered?.KeyId == folder.KeyId
                ? KeyRevocation.Of(folder.KeyId, false, CodedText.Of(
                    "dispatch.pat.revoke.device.flow",
                    $"keyId {folder.KeyId} cihaz akisiyla basildi; conductor iptal edemez (kullanici oturumu gerekir): panelden iptal edin, aksi halde TTL ile duser",
                    ("key", folder.KeyId)))
                : await credentials.RevokeAsync(folder.Projects[0], folder.Role, folder.KeyId, ct);
        }

        return Results.Ok(new { deleted = true, id, revocation = revocation?.View() });
    }

    /// <summary>Applier as an explicit button: converge the target's entries to the record.
    /// Returns the folder plus the credential flow view that
    /// CredentialProvisioningEndpoints renders.</summary>
    public static async Task<IResult> Apply(
        int id, CredentialFlowBody? body, WorkFolderApplyService apply, WorkFolderService service, ICredentialSlotStore slots, CancellationToken ct)
    {
        var flow = await apply.StartAsync(id, body?.Slots, ct);
        return Results.Ok(new
        {
            folder = FolderView(service.Require(id), slots),
            flow = CredentialProvisioningEndpoints.View(flow),
        });
    }

    /// <summary>The per-step convergence buttons ("conductor'u yapilandir", "landing sayfasini kur"
    /// …) — the chosen steps run while everything else is left alone, so an action click never
    /// silently finishes a step it never mentioned.</summary>
    public static async Task<IResult> Sync(
        int id, WorkFolderSyncBody? body, WorkFolderApplyService apply, ICredentialSlotStore slots, CancellationToken ct)
    {
        var result = await apply.SyncAsync(id, body?.Steps, ct);
        return Results.Ok(new
        {
            folder = FolderView(result.Folder, slots),
            outcome = result.Outcome,
            steps = result.Steps.Select(s => new { step = s.Step, status = s.Status, detail = s.Detail, detailParts = s.DetailParts }),
        });
    }

    /// <summary>“Bunu yalnızca yerelde yok say” — append an exclude line to the checkout's
    /// local <c>.git/info/exclude</c>. Never shared.</summary>
    public static async Task<IResult> LocalIgnore(int id, WorkFolderService service, CancellationToken ct)
    {
        var result = await service.IgnoreLocallyAsync(id, ct);
        return Results.Ok(new
        {
            id,
            status = result.Status,
            excludePath = result.ExcludePath,
            pattern = result.Pattern,
            detail = result.Detail,
            // Code + params alongside the rendered text, so the panel can format its own wording.
            detailCode = result.DetailText.Code,
            detailParams = result.DetailText.Params,
        });
    }

    // ---- Shared handler pieces ----

    private static Task<WorkFolderSaved> Save(
        int? id, WorkFolderBody body, WorkFolderService service, CancellationToken ct) =>
        service.SaveAsync(
            id, body.Path, body.Editor, body.Projects, body.Role, body.Surfaces,
            body.CoordinatorMcp ?? false, body.PatLifetimeSeconds, body.SelectedScopes, ct);

    /// <summary>Saved folder + the save's warnings, both as text and as structured parts.</summary>
    private static object SavedView(WorkFolderSaved saved, ICredentialSlotStore slots) =>
        new { folder = FolderView(saved.Folder, slots), warnings = saved.Warnings, warningParts = saved.WarningParts };

    /// <summary>When the folder's coordinator PAT was delivered — nothing else, no other
    /// credential material.</summary>
    private static DateTimeOffset? AgentPatDeliveredAt(WorkFolder folder, ICredentialSlotStore slots) =>
        slots.FindSlot(CredentialSlot.WorkFolderKey(folder.Id))?.Delivered?.DeliveredAt;

    /// <summary>The settings-page panel for the Desktop folder: where the config
    /// lives right now (existence, never contents).
    /// <c>promptDirectory</c> tells the operator where the folder's prompt file lands.</summary>
    private static async Task<object> DesktopView(
        WorkFolder f, WorkFolderService service, ICredentialSlotStore slots, CancellationToken ct)
    {
        var detection = await service.Desktop.LocateAsync(ct);
        return new
        {
            folder = FolderView(f, slots),
            promptDirectory = service.Desktop.PromptDirectory,
            detection = new
            {
                status = detection.Status,
                platform = detection.Platform,
                path = detection.Path,
                exists = detection.Exists,
                reason = detection.Reason,
                // Structured too, so the panel can format its own wording.
                reasonCode = detection.ReasonText?.Code,
                reasonParams = detection.ReasonText?.Params,
            },
        };
    }

    /// <summary>Shared endpoint view of a folder row, including the key's minting details and
    /// the last apply's time and outcome.</summary>
    private static object FolderView(WorkFolder f, ICredentialSlotStore slots) => new
    {
        f.Id, f.Path, f.Editor, f.Projects, f.Role, f.Surfaces,
        f.CoordinatorMcp, coordinatorWrittenAt = f.CoordinatorWrittenAt,
        // Derived, not stored: judged against when the key was delivered.
        coordinatorStale = WorkFolderService.CoordinatorStale(f, AgentPatDeliveredAt(f, slots)),
        // Derived: whether the conductor-MCP entry belongs in this folder's config, so the panel
        // can show it as not applicable instead of permanently stale.
        WantsConductorEntry = WorkFolderService.WantsConductorEntry(f),
        f.PatLifetimeSeconds,
        f.SelectedScopes, f.KeyId, f.KeyExpiresAt, keyMintedAt = f.KeyMintedAt,
        keyRequestedLifetimeSeconds = f.KeyRequestedLifetimeSeconds,
        appliedAt = f.AppliedAt, applyOutcome = f.ApplyOutcome,
        f.UpdatedAt,
    };
}
