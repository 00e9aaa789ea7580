using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Settings.Provisioning;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings;

  /// <summary>
  /// Applies a work folder's credential setup in order: the profile write (prepare), the agent PAT entry (mcp api)
  /// and, when wanted, the conductor entry (mcp conductor). Each step is reported; a failure skips the steps after
  /// it. Esitle (sync) re-runs selected steps with the folder's existing PAT.
  /// </summary>
  public sealed class WorkFolderApplyService(WorkFolderService folders,
    IWorkFolderStore store, ProfileSyncRunner runner,
    CredentialProvisioningService provisioning,
    IOptions<ConductorOptions> options,
    IIdentityDeviceClient identity, ICredentialSlotStore slots,
    SandboxSettings sandbox,
    ISandboxKeyQuiescer? sandboxJobs = null,
    SandboxGuideService? sandboxGuide = null) {
    private readonly WorkFolderService folders = folders;
    private readonly IWorkFolderStore store = store;
    private readonly ProfileSyncRunner runner = runner;
    private readonly CredentialProvisioningService provisioning = provisioning;
    private readonly IOptions<ConductorOptions> options = options;
    private readonly IIdentityDeviceClient identity = identity;
    private readonly ICredentialSlotStore slots = slots;
    private readonly SandboxSettings sandbox = sandbox;
    private readonly ISandboxKeyQuiescer? sandboxJobs = sandboxJobs;
    private readonly SandboxGuideService? sandboxGuide = sandboxGuide;
    private static readonly TimeSpan LifetimeTolerance = TimeSpan.FromSeconds(60);
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>Detail of a step skipped because an earlier step failed.</summary>
    private static readonly CredentialText Blocked = CredentialText.Of("workfolder.step.blocked", "onceki adim basarisiz;");
    /// <summary>Detail of a conductor step skipped because an earlier step failed.</summary>
    private static readonly IReadOnlyList<CredentialText> CoordinatorBlocked =
      [Blocked, CredentialText.Of("workfolder.step.coordinator.unwritten", "koordinator girisi yazilmadi.")];

    /// <summary>Step names shared by the panel, the CLI and the SSE stream.</summary>
    public const string StepPrepare = "prepare";
    public const string StepMcpApi = "mcp api";
    public const string StepMcpConductor = "mcp conductor";

    /// <summary>Statuses and outcomes: every wanted step ok and the folder's surface set is satisfied; a step failed
    /// hard; a step did not run; every step ran without a hard failure but the set is incomplete (uncovered projects,
    /// or a wanted conductor entry not written).</summary>
    public const string Ok = "ok";
    public const string Failed = "failed";
    public const string Skipped = "skipped";
    public const string Partial = "partial";

    /// <summary>
    /// Esitle's step set: the same three-step shape as Apply, each
    /// individually selectable.
    /// </summary>
    public static readonly IReadOnlyList<string> SyncSteps = [StepPrepare, StepMcpApi, StepMcpConductor];

    private static readonly CredentialText Unselected = CredentialText.Of("workfolder.step.unselected", "Esitle'de secilmedi.");

    /// <summary>
    /// Completes a confirmed PAT handoff under the serializing gate.
    /// </summary>
    public async Task<WorkFolderApplyResult> CompleteAsync(WorkFolderHandoff handoff, CancellationToken ct) {
      await Gate.WaitAsync(ct);
      try {
        return await CompleteCoreAsync(handoff, ct);
      } finally {
        Gate.Release();
      }
    }

    private async Task<WorkFolderApplyResult> CompleteCoreAsync(WorkFolderHandoff handoff, CancellationToken ct) {
      int folderId = handoff.Item.Slot.FolderId!.Value;
      var folder = store.Find(folderId);
      if (folder is null) {
        // The folder disappeared between start and confirm (deleted with a pending PAT). Nothing is written and
        // the row stays deleted: the completion path must never resurrect a deleted folder.
        var missing = new WorkFolder(folderId, "", "", [], handoff.Item.Slot.Role, [], false, 0, [], null, null, null,
          null, Failed, DateTimeOffset.UtcNow, null, null);
        return new WorkFolderApplyResult(missing, Failed, [
          new WorkFolderStep(StepPrepare, Failed,
            [CredentialText.Of("workfolder.step.prepare.deleted",
              $"calisma klasoru #{folderId} onaydan once silindi; hicbir adim kosmadi.", ("folderId", folderId))]),
          new WorkFolderStep(StepMcpApi, Skipped, NotWritten(handoff)),
          new WorkFolderStep(StepMcpConductor, Skipped, CoordinatorBlocked)
        ]);
      }
      var steps = new List<WorkFolderStep>();

      steps.Add(await PrepareStepAsync(folder, handoff.Projects, ct));

      // The folder's projects that the delivered PAT does not carry.
      var uncovered = folder.Projects.Except(handoff.Projects, StringComparer.Ordinal).ToList();

      steps.Add(steps[^1].Status is Ok ? await McpApiAsync(folder, handoff, uncovered, ct) : new WorkFolderStep(StepMcpApi, Skipped, [Blocked, .. NotWritten(handoff)]));

      // A written key was recorded by the api step; otherwise record it here: the handed PAT belongs to the folder
      // whether or not it was written.
      if (steps[^1].Status is Failed or Skipped) {
        store.RecordKey(folder.Id, handoff.KeyId, handoff.ExpiresAt, handoff.Item.LifetimeSeconds, handoff.DeliveredAt);
      }

      string outcome;
      var conductor = PlanConductor(folder, handoff.Token, handoff.KeyId);
      steps.Add(steps[^1].Status is not Ok ? new WorkFolderStep(StepMcpConductor, Skipped, CoordinatorBlocked) : await ConductorStepAsync(folder, conductor, ct));

      // Ok only when every wanted step ran AND the surface set is satisfied (probe-bound surface covered and a
      // conductor entry can actually exist). Partial otherwise; failure outranks both.
      outcome = steps[0].Status is not Ok ? Failed
        : steps.Any(s => s.Status is Failed) || uncovered.Count > 0
          || WorkFolderService.WantsConductorEntry(folder) && !conductor.Runs ? Partial : Ok;
      store.RecordOutcome(folder.Id, outcome);
      return new WorkFolderApplyResult(store.Find(folder.Id) ?? folder, outcome, steps);
    }

    /// <summary>
    /// Checks the folder is ready and writes its profile for the given projects; skipped projects and a
    /// readiness warning are reported as warnings next to the optional extra notes.
    /// </summary>
    private async Task<WorkFolderStep> PrepareStepAsync(WorkFolder folder, IReadOnlyList<string> projects, CancellationToken ct, IReadOnlyList<CredentialText>? notes = null) => await RunStepAsync(StepPrepare, async () => {
      var readiness = await folders.RequireReadyAsync(folder.Path, folder.Editor, ct);
      var notices = await runner.RunPrepareAsync(new ProfileSelector(folder.Role, null, null, null, "frontier", null), folder.Path, folder.Editor, projects, ct);
      var detail = new List<CredentialText> {
        CredentialText.Of("workfolder.step.prepare.written", $"profil yazildi (rol '{folder.Role}', editor '{folder.Editor}', projeler [{string.Join(", ", projects)}]).",
          ("role", folder.Role), ("editor", folder.Editor), ("projects", projects))
      };
      detail.AddRange(notes ?? []);
      detail.AddRange(notices.Select(notice => CredentialText.Of("workfolder.step.prepare.project.skipped", "UYARI: proje sayilmadi -- " + notice, ("notice", notice))));
      if (readiness.WarningText is { } machineLabel) {
        // A readiness warning is reported, not fatal.
        detail.Add(machineLabel with { Text = "UYARI: " + machineLabel.Text });
      }
      return detail;
    });
    /// <summary>
    /// Writes the conductor entry from the plan built by <see cref="PlanConductor"/>. A plan that does not run is
    /// a skipped step with its reason; a written entry is recorded on the folder.
    /// </summary>
    private async Task<WorkFolderStep> ConductorStepAsync(WorkFolder folder, ConductorPlan conductor, CancellationToken ct) {
      if (!conductor.Runs) {
        return new WorkFolderStep(StepMcpConductor, Skipped, conductor.Detail);
      }
      var step = await RunStepAsync(StepMcpConductor, async () => {
        await runner.RunMcpConductorAsync(folder.Path, folder.Editor, conductor.Url!, conductor.Pat!, ct);
        return conductor.Detail;
      });
      if (step.Status is Ok) {
        store.RecordCoordinatorWritten(folder.Id);
      }
      return step;
    }
    /// <summary>
    /// Where conductor's PAT entry is to be written for this folder, or why not (skip is a successful step with a
    /// visible reason).
    /// </summary>
    private ConductorPlan PlanConductor(WorkFolder folder, string agentPat, string keyId) {
      if (!WorkFolderService.WantsConductorEntry(folder)) {
        return ConductorPlan.Skip(CredentialText.Of("workfolder.step.coordinator.disabled", "conductor girisi istenmiyor: kumede sandbox yok ve koordinator girisi kapali."));
      }
      var sandbox = folder.Surfaces.Contains("sandbox", StringComparer.Ordinal);
      if (!sandbox && !WorkFolderService.CoordinatorEditors.Contains(folder.Editor, StringComparer.Ordinal)) {
        var required = string.Join(", ", WorkFolderService.CoordinatorEditors);
        return ConductorPlan.Skip(CredentialText.Of("workfolder.step.coordinator.editor", $"koordinator girisi yalniz [{required}] icin yazilir; editor '{folder.Editor}'.",
          ("required", required), ("editor", folder.Editor)));
      }
      var baseUrl = options.Value.McpBaseUrl;
      if (string.IsNullOrWhiteSpace(baseUrl)) {
        return ConductorPlan.Skip(CredentialText.Of("workfolder.step.coordinator.nourl", "conductor girisi yazilmadi: Conductor:McpBaseUrl bos ve Kestrel dinleme adresinden turetilemedi."));
      }
      if (string.IsNullOrWhiteSpace(agentPat)) {
        throw new InvalidOperationException("conductor girisi PAT'siz planlandi; cagiran agent PAT'ini cozmeliydi.");
      }
      var url = baseUrl.Trim().TrimEnd('/') + "/mcp";
      var scopes = WorkFolderService.DerivedScopesOf(folder.Surfaces, folder.CoordinatorMcp);
      return new ConductorPlan(true, url, agentPat, [CredentialText.Of("workfolder.step.coordinator.written", $"conductor girisi yazildi ({url}; klasorun agent PAT'iyle, keyId {keyId}; yetki [{string.Join(", ", scopes)}]).",
        ("url", url), ("keyId", keyId), ("scopes", scopes))]);
    }
    /// <summary>
    /// Starts the PAT flow without a slot restriction.
    /// </summary>
    public Task<CredentialFlowView> StartAsync(int id, CancellationToken ct) => StartAsync(id, null, ct);

    /// <summary>
    /// Starts the PAT flow: surface gating, folder readiness and the version check, then the provisioning flow
    /// (work-folder entry -> identity device flow). Nothing is written until the pending item is confirmed.
    /// </summary>
    public async Task<CredentialFlowView> StartAsync(int id, IReadOnlyCollection<string>? slots, CancellationToken ct) {
      var folder = folders.Require(id);
      sandbox.RequireFor(folder.Surfaces);
      await folders.RequireReadyAsync(folder.Path, folder.Editor, ct);
      await runner.EnsureWorkFolderVersionAsync(ct);
      // Close admission for the folder's current key only now, so the preflight above stays side-effect free;
      // a failed start reopens it.
      var key = folder.KeyId is { Length: > 0 } ? folder.KeyId : null;
      if (key is not null) {
        sandboxJobs?.CloseAdmission(key);
      }
      try {
        return await provisioning.StartAsync(CredentialFlowEntry.ForWorkFolder(folder), slots, ct);
      } catch {
        if (key is not null) {
          sandboxJobs?.ReopenAdmission(key);
        }
        throw;
      }
    }

    private async Task<WorkFolderStep> McpApiAsync(WorkFolder folder, WorkFolderHandoff handoff, IReadOnlyList<string> uncovered, CancellationToken ct) {
      var plan = Plan(folder);
      try {
        sandbox.RequireFor(folder.Surfaces); // a mid-flow toggle-off stops the items that follow.
        await runner.RunMcpApiAsync(folder.Path, plan.ApiEditors, handoff.Token, plan.Surface, ct, conductorSandbox: true);
      } catch (ConductorException e) {
        return new WorkFolderStep(StepMcpApi, Failed, [CredentialText.Exception(e), .. NotWritten(handoff)]);
      }
      // The key is on disk: record it.
      store.RecordKey(folder.Id, handoff.KeyId, handoff.ExpiresAt, handoff.Item.LifetimeSeconds, handoff.DeliveredAt);
      var detail = new List<CredentialText>() {
        CredentialText.Of("workfolder.step.api.written", $"agent PAT yazildi (yuzey '{plan.Surface}', keyId {handoff.KeyId}, projeler " +
          $"[{string.Join(", ", handoff.Projects)}], bitis {handoff.ExpiresAt:O}).",
          ("surface", plan.Surface), ("keyId", handoff.KeyId), ("projects", handoff.Projects), ("expiresAt", handoff.ExpiresAt))
      };
      var notice = LifetimeNote(handoff.Item.LifetimeSeconds, handoff.ExpiresAt, DateTimeOffset.UtcNow);
      if (notice is not null) {
        detail.Add(notice);
      }
      if (uncovered.Count > 0) {
        // The PAT does not carry some of the folder's projects: the approver lacks access there, or the server
        // narrowed the set.
        detail.Add(CredentialText.Of("workfolder.step.api.uncovered", "UYARI: PAT [" + string.Join(", ", uncovered) + "] projelerini tasimiyor (onaylayanin o projelerde " +
          "erisimi yok ya da sunucu kumeyi daraltti).",
          ("projects", uncovered)));
      }
      if (handoff.Item.KeyId is { Length: > 0 } previous && previous != handoff.KeyId) {
        detail.Add(CredentialText.Of("workfolder.step.api.previous", $"Onceki PAT ({previous}) {handoff.Item.Kind} kalemiyle iptal edildi.",
          ("keyId", previous), ("kind", handoff.Item.Kind)));
      }
      detail.AddRange(await GuideTextAsync(folder, ct));
      return new WorkFolderStep(StepMcpApi, Ok, detail);
    }
    /// <summary>
    /// The sandbox's behavior rules: writes the guide file when the folder carries the
    /// sandbox surface and is not the desktop's own folder, otherwise reports nothing.
    /// The guide service's warnings are reported too.
    /// </summary>
    private async Task<IReadOnlyList<CredentialText>> GuideTextAsync(WorkFolder folder, CancellationToken ct) {
      if (sandboxGuide is null || folder.IsDesktop || !folder.Surfaces.Contains("sandbox", StringComparer.Ordinal)) {
        return [];
      }
      var write = await sandboxGuide.WriteLocalAsync(folder.Path, folder.Role, ct);
      var detail = new List<CredentialText>();
      if (write.WrittenText is { } text) {
        detail.Add(CredentialText.Of("workfolder.step.guide.written", text,
          ("path", write.RelativePath), ("version", write.Version)));
      }
      detail.AddRange(write.Notes.Select(w => CredentialText.Of("workfolder.step.guide.warning", "UYARI: sandbox kilavuzu -- " + w.Text,
        [("detail", w.Text), ("detailCode", w.Code), .. w.Params.Where(p => p.Key is not ("detail" or "detailCode")).Select(p => (p.Key, p.Value))])));
      return detail;
    }
    /// <summary>
    /// The server uses the requested lifetime as a ceiling (identity clamps); a response expiry
    /// outside tolerance from "requested lifetime" becomes a visible note. A null lifetime
    /// is its own note: the PAT did not get the request's own lifetime.
    /// Pure (now injected).
    /// </summary>
    internal static CredentialText? LifetimeNote(int? requestedSeconds, DateTimeOffset expiresAt, DateTimeOffset now) {
      var serverSeconds = (long)Math.Round((expiresAt - now).TotalSeconds);
      if (requestedSeconds is not { } requested) {
        return CredentialText.Of("workfolder.lifetime.unknown", $"UYARI: akis kalemi omur tasimadi; identity profil varsayilanini uyguladi (verilen {serverSeconds} sn).",
          ("grantedSeconds", serverSeconds));
      }
      var expected = now.AddSeconds(requested);
      if (expiresAt < expected - LifetimeTolerance) {
        return CredentialText.Of("workfolder.lifetime.trimmed", $"Sunucu kirpti (istenen {requested} sn, verilen {serverSeconds} sn; identity ust siniri).",
          ("requestedSeconds", requested), ("grantedSeconds", serverSeconds));
      }
      if (expiresAt > expected + LifetimeTolerance) {
        return CredentialText.Of("workfolder.lifetime.extended", $"UYARI: sunucu istenenden uzun omur verdi (istenen {requested} sn, verilen {serverSeconds} sn).",
          ("requestedSeconds", requested), ("grantedSeconds", serverSeconds));
      }
      return null;
    }
    private static IReadOnlyList<CredentialText> NotWritten(WorkFolderHandoff handoff) {
      var notes = new List<CredentialText>(1) {
        CredentialText.Of("workfolder.step.api.unwritten", "Yeni PAT (keyId " + handoff.KeyId + ") klasore yazilmadi; conductor onu iptal edemez (kullanici oturumu gerekir): " +
          $"panelden iptal edin ya da Apply'i yeniden kosun (renew onu iptal eder).",
          ("keyId", handoff.KeyId))
      };
      // The item's previous PAT was revoked by the item.
      if (handoff.Item.KeyId is { Length: > 0 } previous) {
        notes.Add(CredentialText.Of("workfolder.step.api.previous", "Onceki PAT (" + previous + ") kalemle iptal edildi.",
          ("keyId", previous), ("kind", handoff.Item.Kind)));
      }
      return notes;
    }
    private static ProfileSyncRunner.McpPlan Plan(WorkFolder folder)
      => ProfileSyncRunner.PlanMcp(folder.Editor, true, false, folder.Surfaces);
    /// <summary>Runs a step; a structured failure becomes a failed step carrying its text.</summary>
    private static async Task<WorkFolderStep> RunStepAsync(string step, Func<Task<IReadOnlyList<CredentialText>>> run) {
      try {
        return new WorkFolderStep(step, Ok, await run());
      } catch (ConductorException e) {
        return new WorkFolderStep(step, Failed, [CredentialText.Exception(e)]);
      }
    }
    /// <summary>
    /// Esitle: re-runs the selected steps (all when none are given) with the folder's existing PAT; no new PAT
    /// is minted. A failed step blocks the steps after it.
    /// </summary>
    public async Task<WorkFolderApplyResult> SyncAsync(int id, IReadOnlyList<string>? steps, CancellationToken ct) {
      var selected = SelectSteps(steps);
      await Gate.WaitAsync(ct);
      try {
        var folder = folders.Require(id);
        if (selected.Contains(StepMcpApi) || selected.Contains(StepMcpConductor)) {
          sandbox.RequireFor(folder.Surfaces); // a mid-flow toggle-off stops the items that follow.
        }
        await folders.RequireReadyAsync(folder.Path, folder.Editor, ct);
        await runner.EnsureWorkFolderVersionAsync(ct);
        var needsPat = selected.Contains(StepMcpApi) || (selected.Contains(StepMcpConductor) && WorkFolderService.WantsConductorEntry(folder));
        var agentPat = needsPat ? await RequireAgentPatAsync(folder, ct) : null;
        var results = new List<WorkFolderStep>();

        results.Add(!selected.Contains(StepPrepare) ? new WorkFolderStep(StepPrepare, Skipped, [Unselected]) : await SyncPrepareStepAsync(folder, ct));

        results.Add(!selected.Contains(StepMcpApi) ? new WorkFolderStep(StepMcpApi, Skipped, [Unselected])
          : Blocks(results) ? new WorkFolderStep(StepMcpApi, Skipped, [Blocked])
          : await SyncApiStepAsync(folder, agentPat!, ct));

        var conductor = selected.Contains(StepMcpConductor) ? PlanConductor(folder, agentPat!, folder.KeyId!) : null;
        results.Add(conductor is null ? new WorkFolderStep(StepMcpConductor, Skipped, [Unselected])
          : Blocks(results) ? new WorkFolderStep(StepMcpConductor, Skipped, CoordinatorBlocked)
          : await ConductorStepAsync(folder, conductor, ct));

        // Unselected echoes (only the unselected note) do not make the outcome Partial: leaving a surface unchecked
        // is the user's intent, not a failing one.
        var ran = results.Where(s => s.DetailParts is not [{ Code: "workfolder.step.unselected" }]).ToList();
        var outcome = ran[0].Status is Failed ? Failed
          : ran.Any(s => s.Status is Failed) || conductor is not null && !conductor.Runs && WorkFolderService.WantsConductorEntry(folder) ? Partial : Ok;
        store.RecordOutcome(folder.Id, outcome);
        return new WorkFolderApplyResult(store.Find(folder.Id) ?? folder, outcome, results);
      } finally {
        Gate.Release();
      }
    }
    /// <summary>
    /// Normalizes the requested step identifiers (lower-cased, trimmed); an empty set selects every
    /// step; an unknown identifier is a structured rejection that names the valid set.
    /// </summary>
    internal static IReadOnlySet<string> SelectSteps(IReadOnlyList<string>? steps) {
      var requested = (steps ?? []).Select(s => (s ?? "").Trim().ToLowerInvariant()).ToList();
      var unknown = requested.Where(s => !SyncSteps.Contains(s, StringComparer.Ordinal)).ToList();
      if (unknown.Count > 0) {
        throw ConductorException.Rejected("work.folder.sync.step.invalid",
          $"Esitle adimi [{string.Join(", ", unknown)}] gecersiz. Gecerli kume: {string.Join(" | ", SyncSteps)}.",
          extensions: ErrorParams.Of(("unknown", unknown.ToArray()), ("valid", SyncSteps.ToArray())));
      }
      return (requested.Count == 0 ? SyncSteps : requested).ToHashSet(StringComparer.Ordinal);
    }
    /// <summary>
    /// Finds the folder's live agent PAT among its PAT files: the recorded key must exist, have a known and
    /// unexpired expiry, still match the folder's selection and validate at identity. Anything else is a
    /// structured refusal naming Apply as the remedy.
    /// </summary>
    private async Task<string> RequireAgentPatAsync(WorkFolder folder, CancellationToken ct) {
      if (folder.KeyId is not { Length: > 0 }) {
        // Esitle only rewrites an existing PAT; minting one is Apply's job.
        throw ConductorException.Rejected("work.folder.sync.key.missing",
          $"calisma klasoru #{folder.Id} icin basilmis PAT kaydi yok; Esitle mevcut PAT'i yeniden yazar. " +
          $"{ProfileSyncMessages.WorkApplyRemedy}");
      }
      if (folder.KeyExpiresAt is not { } expiresAt || expiresAt <= DateTimeOffset.UtcNow) {
        throw ConductorException.Rejected("work.folder.sync.key.expired",
          $"klasorun PAT'inin ({folder.KeyId}) suresi doldu ({folder.KeyExpiresAt:O}). {ProfileSyncMessages.WorkApplyRemedy}",
          extensions: ErrorParams.Of(("keyId", folder.KeyId), ("expiresAt", folder.KeyExpiresAt)));
      }
      // Verify before touching the file: the file's PAT must be the one the folder's record names; a token
      // revoked at the panel or expired at identity is not reused (and not rewritten), so the row is never
      // Synced over a dead file.
      var slot = CredentialSlot.WorkFolder(folder.Id, folder.Role);
      var delivered = slots.FindSlot(slot.Key)?.Delivered;
      var delivery = delivered is not null && delivered.KeyId == folder.KeyId ? delivered : null;
      var current = slots.FindMapping(slot.MappingKey) ?? CredentialProfileMap.Default(slot.MappingKey);
      var selected = new CredentialProperties(current.ProfileSlug, folder.Projects, folder.Role, folder.SelectedScopes);
      // The delivered key's selection must still match the row's before any live check.
      var difference = CredentialPlanner.Difference(slot, selected, delivery, "-", "-");
      if (difference is not null) {
        throw ConductorException.Rejected("work.folder.sync.selection.changed", $"klasorun PAT'i ({folder.KeyId}) kaydin istedigini tasimiyor: {difference.Text}. " +
          ProfileSyncMessages.WorkApplyRemedy, extensions: ErrorParams.Of(("keyId", folder.KeyId), ("difference", difference.Code), ("differenceFrom", difference.Params.GetValueOrDefault("from")), ("differenceTo", difference.Params.GetValueOrDefault("to"))));
      }
      var pats = CredentialPlanner.FolderPats(folder, await CredentialPlanner.DesktopConfigPathAsync(folder, folders.Desktop, ct));
      foreach (var pat in pats) {
        var validation = await identity.ValidateAsync(pat, ct);
        if (validation is { Valid: true } && validation.KeyId == folder.KeyId) {
          return pat;
        }
      }
      throw ConductorException.Rejected("work.folder.sync.key.mismatch", $"klasorun PAT dosyalarindaki {pats.Count} PAT'in hicbiri kayittaki key'e ({folder.KeyId}) canli cozulmuyor (panelden " +
        $"iptal edilmis, identity'de suresi dolmus ya da dosya baska PAT tasiyor). {ProfileSyncMessages.WorkApplyRemedy}",
        extensions: ErrorParams.Of(("keyId", folder.KeyId), ("patCount", pats.Count)));
    }
    /// <summary>
    /// Esitle's prepare step writes the profile for the projects the folder's key was delivered with; without a
    /// delivery trace it writes a project-less profile and says so.
    /// </summary>
    private Task<WorkFolderStep> SyncPrepareStepAsync(WorkFolder folder, CancellationToken ct) {
      var delivered = DeliveredProjects(folder);
      return delivered is not null
        ? PrepareStepAsync(folder, delivered, ct)
        : PrepareStepAsync(folder, [],
          ct, [CredentialText.Of("workfolder.step.prepare.untraced",
            "UYARI: klasorun anahtarina (" + (folder.KeyId ?? "yok") + ") teslim izi yok; proje kumesi bilinmiyor, profil projesiz (ortak set) yazildi. " +
            "Klasorun projeleri icin Uygula'yi kosun.",
            ("keyId", folder.KeyId))]);
    }
    /// <summary>
    /// The folder's own delivery record, and only while the current key is the one that
    /// delivered it -- a stale record describes a key that is no longer the folder's.
    /// </summary>
    private IReadOnlyList<string>? DeliveredProjects(WorkFolder folder)
      => folder.KeyId is { Length: > 0 } keyId
        && slots.FindSlot(CredentialSlot.WorkFolderKey(folder.Id))?.Delivered is { KeyId: var delivered } credential
        && delivered == keyId
          ? credential.Projects : null;
    private async Task<WorkFolderStep> SyncApiStepAsync(WorkFolder folder, string agentPat, CancellationToken ct) {
      var plan = Plan(folder);
      return await RunStepAsync(StepMcpApi, async () => {
        await runner.RunMcpApiAsync(folder.Path, plan.ApiEditors, agentPat, plan.Surface, ct, conductorSandbox: true);
        var detail = new List<CredentialText> {
          CredentialText.Of("workfolder.step.api.synced", $"mevcut agent PAT yeniden yazildi (yuzey '{plan.Surface}', keyId {folder.KeyId}, bitis {folder.KeyExpiresAt:O}).",
            ("surface", plan.Surface), ("keyId", folder.KeyId), ("expiresAt", folder.KeyExpiresAt))
        };
        detail.AddRange(await GuideTextAsync(folder, ct));
        return detail;
      });
    }
    /// <summary>The pipeline check before a remote step runs: a failed step skips everything
    /// after it, a skipped step counts as passed.</summary>
    private static bool Blocks(IReadOnlyList<WorkFolderStep> results)
      => results.Any(s => s.Status is Failed);

    private sealed record ConductorPlan(bool Runs, string? Url, string? Pat, IReadOnlyList<CredentialText> Detail) {
      public static ConductorPlan Skip(CredentialText reason) => new(false, null, null, [reason]);
    }
  }
