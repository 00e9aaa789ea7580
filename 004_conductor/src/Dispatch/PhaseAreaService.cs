/*
 * Works out which code area a task phase works in by reading the worktree scopes manifest at the
 * head of the app's repository and matching it against the project's code area registry. The app
 * is first classified into a repo root. A refusal from that step comes back as a rejected
 * resolution, while an unreadable app path or manifest becomes a not-measured result instead of an
 * exception. When a choice store is bound, per-phase area choices are recorded, withdrawn, removed
 * and checked, so a given area cannot silently contradict an earlier recorded one.
 */
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Service'in okunan parçası; kesif meta+header'dan, kayıt girişin dallanma durumundan gelir.</summary>
public sealed class PhaseAreaService : IPhaseAreaReader
{
    private readonly AppPathResolver appPaths;
    private readonly DispatchBuildGate buildGate;
    private readonly CodeAreaRegistryReader registry;
    /// <summary>
    /// Optional: without it FindChoice returns null, WithdrawChoice returns false, and
    /// RecordChoice, RemoveChoice and a given area in ResolveForPhaseAsync throw.
    /// </summary>
    private readonly IPhaseAreaChoiceStore? choices;

    public PhaseAreaService(
        AppPathResolver appPaths,
        DispatchBuildGate buildGate,
        CodeAreaRegistryReader registry,
        IPhaseAreaChoiceStore? choices = null)
    {
        this.appPaths = appPaths;
        this.buildGate = buildGate;
        this.registry = registry;
        this.choices = choices;
    }

    /// <summary>Kapsam şeması ZATEN okur (ResolveConeScope) — auto vs declared ayrımı orada; burada iki izleme de dispatch'le aynı yoldan geçer: boru omurgası taze okuma, uygulama repo'sunun kendi omurgası.</summary>
    public async Task<PhaseAreaResolution> ResolveAsync(string project, string app, string module, string? scope, CancellationToken ct)
    {
        // With no cone scope or a blank app there is nothing to measure, so NoArea is returned
        // before any repository is read.
        if (WorktreeScopesFile.ResolveConeScope(scope) is null || string.IsNullOrWhiteSpace(app)) return PhaseAreaResolution.Resolved(PhaseArea.NoArea);

        // ReadManifestAsync sets at most one of failure and refused, and the file is meaningful
        // only when both are null.
        var (manifest, failure, refused) = await ReadManifestAsync(project, app, module, ct);
        if (refused != null) return refused;
        if (failure != null) return PhaseAreaResolution.NotMeasured(failure);
        // The registry read is passed as a delegate, so it runs only if the resolver calls it.
        var resolution = await PhaseAreaResolver.ResolveAsync(manifest, app, module, scope, () => registry.ReadAsync(project, ct));
        return WithStepState(resolution, manifest);
    }

    /// <summary>
    /// Marks the result Stepless when the area has a record and its manifest entry exists but has
    /// no Plan. A JSON, IO or access error while looking up the entry leaves the resolution
    /// unchanged instead of failing it.
    /// </summary>
    private static PhaseAreaResolution WithStepState(PhaseAreaResolution resolution, WorktreeScopesFile? manifest)
    {
        var area = resolution.Area;
        if (manifest is null || area is null || !area.HasRecord) return resolution;
        try
        {
            var entry = manifest.Find(area)?.Entry;
            return entry is not null && entry.Plan is null ? resolution with { Stepless = true } : resolution;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return resolution;
        }
    }

    /// <summary>
    /// Pairs the manifests of all the project's apps with the registry scopes for the same project.
    /// </summary>
    public async Task<ProjectAppKeys> ReadAppKeysAsync(string project, CancellationToken ct)
    {
        var manifests = await appPaths.ReadProjectManifestsAsync(project, ct);
        var registryScopes = await registry.ReadAsync(project, ct);
        return ProjectAppKeys.Of(manifests, registryScopes);
    }

    public PhaseAreaChoice? FindChoice(string project, int taskNumber, int phaseNumber)
        => choices?.Find(project, taskNumber, phaseNumber);

    public async Task<PhaseAreaDecision> ResolveForPhaseAsync(PhaseAreaRequest request, CancellationToken ct)
    {
        // An explicit area that differs from the recorded one throws a conflict. The comparison
        // ignores case, so a recorded "Core" and a given "core" pass.
        var recorded = choices?.Find(request.Project, request.TaskNumber, request.PhaseNumber);
        var given = string.IsNullOrWhiteSpace(request.Given) ? null : request.Given.Trim();
        if (given is not null && recorded is not null
            && !string.Equals(recorded.AreaKey, given, StringComparison.OrdinalIgnoreCase))
            throw Conflict(recorded, given);

        // Given wins over recorded, and past the check above they name the same key whenever both
        // exist.
        var requested = given ?? recorded?.AreaKey;
        if (requested is not null)
        {
            // A given area cannot be kept for later without a store, so it is refused as
            // unmeasured instead of being used once.
            if (given is not null && choices is null)
                throw ConductorException.Instrument("turn.phase.area.unmeasured", ConductorMessages.Text("worktree.area.choice.unbound#given", ("area", given)));
            // "given" only for a fresh key with nothing recorded. When both exist the source is
            // "recorded".
            var source = given is not null && recorded is null ? "given" : "recorded";
            var scope = WorktreeScopesFile.ResolveConeScope(request.Scope);
            // Without a real cone scope or an app, the key is resolved with no manifest and a
            // placeholder registry from Unread.
            if (scope is null || WorktreeScopesFile.IsConelessByDesign(scope) || string.IsNullOrWhiteSpace(request.App))
                return new(PhaseAreaResolver.ResolveGiven(null, request.App, request.Scope, requested, Unread(request.Project)), recorded, null, source);
            var (manifest, failure, refused) = await ReadManifestAsync(request.Project, request.App, request.Module, ct);
            if (refused != null) return new(refused, recorded, null, source);
            if (failure != null) return new(PhaseAreaResolution.NotMeasured(failure), recorded, null, source);
            var registryScopes = await registry.ReadAsync(request.Project, ct);
            var resolved = WithStepState(PhaseAreaResolver.ResolveGiven(manifest, request.App, request.Scope, requested, registryScopes), manifest);
            var resolvedKey = resolved.Area?.Key;
            // Once a choice is recorded, or the key did not resolve, no pending choice is
            // reported.
            if (resolvedKey is null || recorded is not null) return new(resolved, recorded, null, source);
            // For a new choice, inference runs as well, so the pending choice carries what
            // automatic resolution would have picked next to the chosen key.
            var inferred = PhaseAreaResolver.Resolve(manifest, request.App, request.Module, request.Scope, registryScopes);
            // Uses the inferred area key. If no area was inferred, it uses the rejection code, and
            // "none" when either is missing. A rejection with code "app.checkout.ambiguous"
            // therefore shows up as that code.
            var observed = inferred.Area is { } tracked ? tracked.Key ?? "none" : inferred.Code ?? "none";
            return new(resolved, null, new(resolvedKey, observed), source);
        }

        // Nothing given or recorded, so the result is plain inference with no choice, pending pair
        // or source.
        return new(await ResolveAsync(request.Project, request.App, request.Module, request.Scope, ct), null, null, null);
    }

    public PhaseAreaChoice RecordChoice(PhaseAreaRequest request, PendingAreaChoice pending, string dispatchId, string? chosenBy, DateTimeOffset at)
    {
        var store = choices ?? throw ConductorException.Instrument("turn.phase.area.unmeasured",
            ConductorMessages.Text("worktree.area.choice.unbound#record"));
        var recorded = store.Record(new(request.Project, request.TaskNumber, request.PhaseNumber, pending.AreaKey, dispatchId, chosenBy, at, pending.DefaultOutcome));
        // The store hands back the choice it holds. If another key was already recorded for this
        // phase it differs from the pending key and becomes a conflict, while a difference only in
        // case is accepted.
        if (!string.Equals(recorded.AreaKey, pending.AreaKey, StringComparison.OrdinalIgnoreCase))
            throw Conflict(recorded, pending.AreaKey);
        return recorded;
    }

    /// <summary>Defter yoksa no-op; sonuç: silindi mi.</summary>
    public bool WithdrawChoice(PhaseAreaRequest request, string dispatchId)
        => choices?.Withdraw(request.Project, request.TaskNumber, request.PhaseNumber, dispatchId) ?? false;

    /// <summary>
    /// Fails instead of returning null: Remove yields null when no open choice exists, which
    /// becomes NotFound.
    /// </summary>
    public PhaseAreaChoice RemoveChoice(string project, int taskNumber, int phaseNumber, string? removedBy, DateTimeOffset at)
    {
        var store = choices ?? throw ConductorException.Instrument("turn.phase.area.unmeasured", "faz alani defteri bagli degil.");
        return store.Remove(project, taskNumber, phaseNumber, removedBy, at) ?? throw ConductorException.NotFound(
            "turn.phase.area.choice.not.found", $"{project} #{taskNumber} F{phaseNumber} icin acik faz alani secimi yok.");
    }

    /// <summary>
    /// The choice time is shown in UTC to the minute with invariant formatting. A missing chooser
    /// falls back to a message text.
    /// </summary>
    private static ConductorException Conflict(PhaseAreaChoice recorded, string given) => ConductorException.Conflict("turn.phase.area.given.conflict",
        ConductorMessages.Text("worktree.area.choice.conflict", ("area", recorded.AreaKey), ("dispatchId", recorded.DispatchId),
            ("chosenAt", recorded.ChosenAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
            ("chosenBy", recorded.ChosenBy ?? ConductorMessages.Text("worktree.area.choice.conflict#part.split.topology")), ("given", given),
            ("project", recorded.Project), ("task", recorded.TaskNumber), ("phase", recorded.PhaseNumber)));

    /// <summary>
    /// Registry scopes with no content and a reason text, used where the registry is deliberately
    /// not read.
    /// </summary>
    private static CodeAreaRegistryScopes Unread(string project) => new(project, null, ConductorMessages.Text("worktree.area.registry.unread#scope.stop"));
    /// <summary>
    /// Exposes only the refusal side of root resolution, which is null when the app resolved to a
    /// path.
    /// </summary>
    public async Task<PhaseAreaResolution> ClassifyAppAsync(string project, string app, string? module, CancellationToken ct)
        => (await ResolveRepoRootAsync(project, app, module, ct)).Refused;

    private async Task<(WorktreeScopesFile? File, string? Failure, PhaseAreaResolution? Refused)> ReadManifestAsync(string project, string app, string? module, CancellationToken ct)
    {
        var (repoRoot, refused) = await ResolveRepoRootAsync(project, app, module, ct);
        // Unmeasured refusals are turned into a failure string so callers report NotMeasured. Any
        // other refusal passes through as refused.
        if (refused != null) return (null, refused.Unmeasured ? refused.Failure : null, refused.Unmeasured ? null : refused);
        // The manifest is read from the repository head through the build gate, and a failure is
        // reported with the repo root it came from.
        var head = await buildGate.ReadHeadManifestAsync(repoRoot, ct);
        return head.Failure is null ? (head.File, null, null)
            : (null, ConductorMessages.Text("worktree.area.manifest.unreadable#head", ("repo", repoRoot), ("failure", head.Failure)), null);
    }


    private async Task<(string? Root, PhaseAreaResolution? Refused)> ResolveRepoRootAsync(string project, string app, string? module, CancellationToken ct)
    {
        try
        {
            var appCheckout = await appPaths.ClassifyAsync(project, app, module, ct);
            // Normalizes the repo root of the classified path to a full path.
            if (appCheckout.Path is { } path) return (RepoPaths.Full(WorktreeProvisioner.RepoRootOf(path)), null);
            // A classification without a path carries an error, which the null-forgiving access
            // relies on.
            var error = appCheckout.Error!;
            // The "unmeasured" state means the path could not be read, which is distinct from a
            // refusal, so no rejection code is set.
            if (appCheckout.State == "unmeasured") return (null, AppPathUnreadable(error.ToException()));
            return (null, PhaseAreaResolution.Reject(error.Code,
                ConductorMessages.Text("worktree.area.app.refused", ("error", error.Message))) with { FailureCoded = CodedError.From(error) });
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex)) { return (null, AppPathUnreadable(ex)); }
    }

    private static PhaseAreaResolution AppPathUnreadable(Exception ex) => PhaseAreaResolution.NotMeasured(
        ConductorMessages.Text("worktree.area.manifest.unreadable#app.path", ("error", ConductorException.Describe(ex))));
}
