using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Profiles;
using Settings = PriroTec.Conductor.Settings;

/// <summary>
/// The ladder resolver and the single birth path (design §3). Resolution is one chain over the four bindings — phase
/// override → matching policy → lane default → global default — reading one snapshot, so a concurrent
/// <c>profile current</c> cannot split the process. The first filled step <b>wins outright</b> and never borrows from
/// a lower one; an unfilled step is skipped, an empty effective profile lands on a loud skip record with its own
/// closed code, and a broken binding makes the whole resolution structural with no silent hop to a lower step.
/// <para>
/// The winning profile is then checked slot by slot: a primary that fails a definitional rule fails dispatch loudly,
/// while a primary that fails a fact about this machine hands over loudly to its fallback. Every slot admitted is born
/// with that slot's own model id, effort, and catalog beside the provenance of the step that chose the whole profile;
/// no downstream layer reconciles the pair again.
/// </para>
/// </summary>
public sealed class ExecutionProfileResolver : ITurnExecutionProfileResolver
{
    private readonly IExecutionProfileStore store;
    private readonly Discovery.IModelConfigStore models;
    private readonly ILaneSeatStore lanes;
    private readonly IOptions<Configuration.ConductorOptions>? options;
    private readonly Clients.ICatalogClient? catalog;
    private readonly Local.ILocalLoadedWindowReader? windowReader;
    private readonly Settings.LocalModelSettings? local;
    private readonly Probes.IScreenConfigReader? setups;
    private readonly Local.ILocalModelLoader? loader;
    private readonly ITurnLedger? ledger;
    private readonly Local.LocalModelReservations? reservations;
    private readonly Probes.IMeasuredEffortSource? efforts;
    private readonly Probes.IEnvelopeProfileStore? envelopes;

    private const string Won = "won";
    private const string Shadowed = "shadowed";
    private const string Empty = "empty";
    private const string Skipped = "skipped";
    private const string Broken = "broken";

    public ExecutionProfileResolver(IExecutionProfileStore store, Discovery.IModelConfigStore models, ILaneSeatStore lanes,
        IOptions<Configuration.ConductorOptions>? options = null, Clients.ICatalogClient? catalog = null,
        Local.ILocalLoadedWindowReader? windowReader = null, Settings.LocalModelSettings? local = null,
        Probes.IScreenConfigReader? setups = null, Local.ILocalModelLoader? loader = null,
        ITurnLedger? ledger = null, Local.LocalModelReservations? reservations = null,
        Probes.IMeasuredEffortSource? efforts = null, Probes.IEnvelopeProfileStore? envelopes = null)
    {
        this.store = store; this.models = models; this.lanes = lanes;
        this.options = options; this.catalog = catalog; this.windowReader = windowReader; this.local = local;
        this.setups = setups; this.loader = loader; this.ledger = ledger; this.reservations = reservations;
        this.efforts = efforts; this.envelopes = envelopes;
    }

    /// <summary>
    /// The local-model values in force — the live settings read over the deployment options.
    /// </summary>
    private Settings.LocalModelValues LocalValues() =>
        Settings.LocalModelSettings.ReadOf(local, options?.Value);

    /// <summary>
    /// Resolve the profile for dispatch — the ladder, then each slot's own verdict with its own provenance. A
    /// resolution that ends in a failure throws it: quietly continuing would apply a profile that was never approved.
    /// </summary>
    public async Task<TurnExecutionProfile> ResolveAsync(TurnProfileContext context, CancellationToken ct = default)
    {
        var preview = await EvaluateAsync(context, load: true, ct);
        if (preview.Error is { } failure)
            throw failure.ToException();
        return new TurnExecutionProfile(
            preview.ExecutionProfile!, preview.Model!, preview.Effort, preview.Source!, preview.Catalog,
            preview.Surface!, preview.Slot!, preview.FallbackReason, preview.HasFallback && preview.Slot == "primary",
            preview.LoadedContextTokens, preview.LocalWindowSource, preview.LocalUnload, preview.LocalBudget);
    }

    /// <summary>
    /// The fallback <b>birth path</b> (design §3.5) — the one resolution boundary that settles a fallback's effort
    /// and gate <b>at the transition</b>, fresh from the current snapshot. No downstream layer reconciles them: the
    /// born profile carries this fallback's own model id, effort, and catalog — the pair is only ever computed whole
    /// (decision 6). A profile that already runs its fallback, or has none, yields no profile.
    /// </summary>
    public async Task<TurnExecutionProfile?> ResolveFallbackAsync(TurnProfileContext context, TurnExecutionProfile current,
        string reason, CancellationToken ct = default)
    {
        if (current.IsFallback)
            return null;

        var profile = store.Snapshot().Find(current.Name);
        var fallback = profile?.Fallback;
        if (profile is null || fallback is null)
            return null;

        var slot = await CheckSlotAsync(profile.Name, "fallback", fallback, context,
            ConductorMessages.Text("turn.profile.where#birth", ("source", current.Source)), load: true, ct);
        if (!slot.Ok)
            throw ConductorException.Rejected("turn.profile.fallback.failed",
                ConductorMessages.Text("turn.profile.fallback.failed#resolve", ("reason", reason),
                    ("profile", fallback.Describe()), ("failure", slot.Failure?.ToString())));
        return new TurnExecutionProfile(
            profile.Name, fallback.ModelId!, fallback.Effort, current.Source, fallback.Catalog, fallback.SurfaceWire!,
            "fallback", reason, HasFallback: false, slot.LoadedContextTokens, slot.LocalWindowSource, slot.LocalUnload,
            slot.LocalBudget);
    }

    /// <summary>
    /// The read-only preview behind <c>conductor profile resolve</c>: the identical ladder and slot verdicts without
    /// loading a model, returning the failure instead of throwing it.
    /// </summary>
    public Task<ProfileResolutionPreview> PreviewAsync(TurnProfileContext context, CancellationToken ct = default) =>
        EvaluateAsync(context, load: false, ct);

    private async Task<ProfileResolutionPreview> EvaluateAsync(TurnProfileContext context, bool load, CancellationToken ct)
    {
        var snapshot = store.Snapshot();
        var candidates = new List<Candidate>
        {
            OverrideStep(context, snapshot),
            PolicyStep(context, snapshot),
            LaneStep(context, snapshot),
            DefaultStep(snapshot),
        };

        var winnerIndex = candidates.FindIndex(c => c.Filled);
        var steps = candidates.Select((c, i) => new ProfileResolutionStep(
            c.Step, c.Outcome == Won ? (i == winnerIndex ? Won : Shadowed) : c.Outcome,
            c.ProfileName, c.Detail.Text, c.Detail.Code, c.Detail.Params)).ToList();

        if (winnerIndex < 0)
            return Failed(steps, null, null, ConductorError.Rejected("turn.profile.unresolved",
                ConductorMessages.Text("turn.profile.unresolved#empty")));

        var winner = candidates[winnerIndex];
        if (winner.Failure is { } broken)
            return Failed(steps, winner.Source, winner.ProfileName, broken);

        var chosen = winner.Profile!;
        var where = ConductorMessages.Text("turn.profile.where#resolution", ("source", winner.Source));

        // Dispatch loads the model before the real request; the read-only preview never loads.
        var primary = await CheckSlotAsync(chosen.Name, "primary", chosen.Primary, context, where, load, ct);
        var hasFallback = chosen.Fallback is not null;
        if (primary.Ok)
            return Chosen(steps, winner.Source, chosen.Name, "primary", chosen.Primary, null, hasFallback, primary);
        if (primary.Definitional || chosen.Fallback is not { } fb)
            return Failed(steps, winner.Source, chosen.Name, primary.Failure!, chosen.Primary, "primary", hasFallback);

        var reason = ConductorMessages.Text("turn.profile.fallback.reason#dispatch",
            ("profile", chosen.Primary.Describe()), ("failure", primary.Failure?.ToString()));
        var backup = await CheckSlotAsync(chosen.Name, "fallback", fb, context, where, load, ct);
        return backup.Ok
            ? Chosen(steps, winner.Source, chosen.Name, "fallback", fb, reason, true, backup)
            : Failed(steps, winner.Source, chosen.Name, ConductorError.Rejected("turn.profile.fallback.failed",
                ConductorMessages.Text("turn.profile.fallback.failed#preview", ("reason", reason),
                    ("profile", fb.Describe()), ("failure", backup.Failure?.ToString()))), fb, "fallback", hasFallback);
    }

    /// <summary>
    /// One slot under the shared skeleton rules. Launch shape, effort and surface are definitional; intent, local
    /// tier, availability and the local window are facts about this machine, so a failure there leaves the slot to
    /// its fallback.
    /// </summary>
    private async Task<SlotVerdict> CheckSlotAsync(string name, string slot, ModelSpec spec, TurnProfileContext context,
        string where, bool load, CancellationToken ct)
    {
        var localValues = LocalValues();
        try
        {
            ExecutionProfilePolicy.RequireTurnLaunchable(name, slot, spec, where,
                localCatalogEnabled: localValues.CatalogEnabled);
            ExecutionProfilePolicy.RequireEffort(name, slot, spec, efforts);
            ExecutionProfilePolicy.RequireSurface(name, slot, spec);
        }
        catch (ConductorException refusal)
        {
            return new SlotVerdict(Ok: false, Definitional: true, Failure: refusal.Error);
        }

        (long ContextTokens, string Source, LocalUnloadReport? Unload)? window = null;
        LocalTurnBudget? budget = null;
        try
        {
            ExecutionProfilePolicy.RequireLocalIntent(name, slot, spec, context.Intent);
            if (spec.IsLocal)
            {
                var (catalog, tier) = await MeasureLocalTierAsync(context, ct);
                ExecutionProfilePolicy.RequireLocalCertified(name, slot, spec, catalog, tier, Axes(context));
            }
            var entry = ExecutionProfilePolicy.RequireModelAvailable(name, slot, spec, models);
            if (spec.IsLocal)
            {
                budget = LocalBudget(entry, context, localValues);
                window = await LocalWindowAsync(name, slot, spec, context, budget, load, ct);
            }
        }
        catch (ConductorException refusal)
        {
            return new SlotVerdict(Ok: false, Definitional: false, Failure: refusal.Error);
        }

        return new SlotVerdict(Ok: true, Definitional: false, Failure: null,
            window?.ContextTokens, window?.Source, window?.Unload, budget);
    }

    /// <summary>The resolved local-turn budget for one slot (ADR-0013): the measured envelope per arm for the
    /// turn's work type, under the local-model values in force.</summary>
    private LocalTurnBudget LocalBudget(Discovery.ModelEntry entry, TurnProfileContext context, Settings.LocalModelValues localValues) =>
        LocalTurnBudgetResolver.Resolve(entry.UseMeasuredEnvelope, context.WorkType,
            arm => envelopes?.Get(entry.Id, arm), localValues);

    /// <summary>The run axes in force — the same vocabulary the screen's selectors and plan files use.</summary>
    private static string Axes(TurnProfileContext c) => ConductorMessages.Text("turn.profile.axes",
        ("role", c.Role ?? "-"), ("workType", c.WorkType ?? "-"), ("scope", c.Scope ?? "-"), ("stack", c.Stack ?? "-"));

    private static ProfileResolutionPreview Chosen(IReadOnlyList<ProfileResolutionStep> steps, string source, string name,
        string slot, ModelSpec spec, string? fallbackReason, bool hasFallback, SlotVerdict verdict)
    {
        // The exact resolved launch flags for the wrapped provider CLI, as independent tokens.
        List<string> args = [];
        if (!string.IsNullOrWhiteSpace(spec.ModelId))
            args.AddRange(["--model", spec.ModelId]);
        if (!string.IsNullOrWhiteSpace(spec.Effort))
            args.AddRange(["--effort", spec.Effort]);
        return new(steps, args, source, name, spec.Catalog, spec.ModelId,
            spec.Effort, null, null, spec.SurfaceWire, slot,
            fallbackReason, hasFallback, verdict.LoadedContextTokens,
            null, null, verdict.LocalWindowSource,
            verdict.LocalUnload, verdict.LocalBudget);
    }

    private static ProfileResolutionPreview Failed(IReadOnlyList<ProfileResolutionStep> steps, string? source,
        string? name, ConductorError failure, ModelSpec? spec = null, string? slot = null, bool hasFallback = false)
        => new(steps, [], source, name, spec?.Catalog, spec?.ModelId,
            spec?.Effort, failure.Code, failure.Message, spec?.SurfaceWire,
            slot, null, hasFallback,
            null, failure, CodedError.From(failure).Params,
            null, null, null);

    /// <summary>
    /// The local LM Studio window — the one already loaded, or the registered one that dispatch loads — or the
    /// single reason it cannot be read.
    /// </summary>
    private async Task<(long ContextTokens, string Source, LocalUnloadReport? Unload)> LocalWindowAsync(
        string name, string slot, ModelSpec spec, TurnProfileContext context, LocalTurnBudget budget, bool load,
        CancellationToken ct)
    {
        var reading = await ReadLoadedWindowAsync(spec.ModelId!, ct);
        if (reading.ContextTokens is null && reading.NotLoaded)
        {
            var registered = RegisteredWindow(spec.ModelId!);
            var where = registered.ContextLength is not null
                ? registered.Detail
                : ConductorMessages.Text("turn.profile.window.not.loaded#unregistered", ("loaded", reading.Detail),
                    ("setup", registered.Detail));
            ExecutionProfilePolicy.RequireLocalWindow(name, slot, spec, registered.ContextLength, where, budget);
            var registeredContext = registered.ContextLength!.Value;
            if (!load)
                return (registeredContext, "registered", null);

            var loaded = await LoadAndReadAsync(name, slot, spec.ModelId!, registeredContext, context, ct);
            reading = loaded.Reading;
            ExecutionProfilePolicy.RequireLocalWindow(name, slot, spec, reading.ContextTokens, reading.Detail, budget);
            return (reading.ContextTokens!.Value, "dispatch-loaded", loaded.Unload);
        }

        ExecutionProfilePolicy.RequireLocalWindow(name, slot, spec, reading.ContextTokens, reading.Detail, budget);
        var unload = load ? await PrepareLoadedAsync(name, slot, spec.ModelId!, context, ct) : null;
        return (reading.ContextTokens!.Value, "loaded", unload);
    }

    /// <summary>
    /// Dispatch's protected lifecycle move for a model that is already loaded: prepare it against the protected
    /// models without requesting a context, unloading recorded colliders. A failure is a structural birth error.
    /// </summary>
    private async Task<LocalUnloadReport?> PrepareLoadedAsync(string name, string slot, string modelId, TurnProfileContext context,
        CancellationToken ct)
    {
        if (loader is null)
            return null;
        var outcome = await loader.PrepareAsync(PrepareRequest(modelId, null, context), ct);
        if (outcome.Failure is { } failure)
            throw ConductorException.Rejected(failure.Code, ConductorMessages.Text("turn.profile.local.prepare#rejected",
                ("label", Label(name, slot)), ("failure", failure.Message)));
        return new LocalUnloadReport(outcome.Unloaded, outcome.UnloadWarnings);
    }

    private LocalModelPrepareRequest PrepareRequest(string modelId, long? contextLength, TurnProfileContext context) =>
        new(modelId, contextLength, () => ProtectedLocalModels(context), context.Reservation);

    private IReadOnlyList<Local.LocalModelInUse> ProtectedLocalModels(TurnProfileContext context)
    {
        // Every reservation but this turn's own, plus every open local turn on another project or lane.
        IReadOnlyList<Local.LocalModelInUse> reservedModels =
            reservations?.InUseExcept(context.Reservation) ?? Array.Empty<Local.LocalModelInUse>();
        IReadOnlyList<Local.LocalModelInUse> peerModels = OpenLocalModels(context);
        var protectedModels = new Local.LocalModelInUse[reservedModels.Count + peerModels.Count];
        var next = 0;
        foreach (var reserved in reservedModels)
            protectedModels[next++] = reserved;
        foreach (var peer in peerModels)
            protectedModels[next++] = peer;
        return protectedModels;
    }

    private IReadOnlyList<Local.LocalModelInUse> OpenLocalModels(TurnProfileContext context) =>
        ledger is null
            ? Array.Empty<Local.LocalModelInUse>()
            : ledger.ListOpen()
                .Where(entry => string.Equals(entry.Catalog, "local", StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(entry.Model)
                    && (!string.Equals(entry.Project, context.Project, StringComparison.Ordinal)
                        || !string.Equals(entry.Lane, context.Lane, StringComparison.Ordinal)))
                .Select(entry => new Local.LocalModelInUse(entry.Model!, ConductorMessages.Text(
                    "turn.profile.local.in.use#part.turn", ("address", entry.Address()),
                    ("lane", entry.Lane))))
                .ToArray();

    private static string Label(string name, string slot) =>
        ConductorMessages.Text("turn.profile.label", ("name", name), ("slot", slot));

    /// <summary>
    /// The setup-level answer for an unloaded model — the turn context registered in LM Studio, or the definitive
    /// reason there is none. Registration is a fact about this machine, and the turn's window is exactly what that
    /// registration authorizes.
    /// </summary>
    private (long? ContextLength, string Detail) RegisteredWindow(string modelId)
    {
        if (setups is null)
            return (null, ConductorMessages.Text("turn.profile.window.setup#unbound"));
        ScreenConfigResolution read;
        try { read = setups.Resolve(modelId); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, ConductorMessages.Text("turn.profile.window.setup#read.failed",
                ("error", ex.Message)));
        }
        var snapshot = read.Snapshot;
        if (snapshot.State is not LoadConfigState.SingleMatched)
            return (null, ConductorMessages.Text("turn.profile.window.setup#unresolved",
                ("state", snapshot.State), ("origin", read.OriginText), ("summary", snapshot.Summary)));
        if (snapshot.ContextLength is not > 0)
            return (null, ConductorMessages.Text("turn.profile.window.setup#no.context",
                ("origin", read.OriginText)));
        return (snapshot.ContextLength, ConductorMessages.Text("turn.profile.window.setup#registered",
            ("context", snapshot.ContextLength.Value), ("origin", read.OriginText),
            ("source", snapshot.Source)));
    }

    /// <summary>
    /// Conductor's protected lifecycle move: load the model with the registered context, then verify LM Studio's
    /// resident-instance readback. Any LM Studio failure is a structural birth error; nothing is retried with a
    /// guessed context.
    /// </summary>
    private async Task<(Local.LoadedWindowReading Reading, LocalUnloadReport? Unload)> LoadAndReadAsync(string name, string slot,
        string modelId, long contextLength, TurnProfileContext context, CancellationToken ct)
    {
        var label = Label(name, slot);
        if (loader is null)
            throw ConductorException.Rejected("turn.profile.local.load.failed",
                ConductorMessages.Text("turn.profile.local.load.failed#unbound", ("label", label), ("model", modelId)));
        var outcome = await loader.PrepareAsync(PrepareRequest(modelId, contextLength, context), ct);
        if (outcome.Failure is { } failure)
            throw ConductorException.Rejected(failure.Code, ConductorMessages.Text("turn.profile.local.load#rejected",
                ("label", label), ("failure", failure.Message)));

        var reading = await ReadLoadedWindowAsync(modelId, ct);
        if (reading.ContextTokens is null)
            throw ConductorException.Rejected("turn.profile.local.load.failed",
                ConductorMessages.Text("turn.profile.local.load.failed#reread", ("label", label), ("context", contextLength),
                    ("detail", reading.Detail)));
        return (reading, new LocalUnloadReport(outcome.Unloaded, outcome.UnloadWarnings));
    }

    /// <summary>
    /// LM Studio's loaded window for the model, or the reason it cannot be read. A missing reader or a failed read
    /// is a reading without a window, not an exception.
    /// </summary>
    private async Task<Local.LoadedWindowReading> ReadLoadedWindowAsync(string modelId, CancellationToken ct)
    {
        if (windowReader is null)
            return new Local.LoadedWindowReading(null, ConductorMessages.Text("turn.profile.window.unmeasured#unbound"), false);
        try
        {
            return await windowReader.ReadAsync(modelId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Local.LoadedWindowReading(null, ConductorMessages.Text("turn.profile.window.unmeasured#read.failed",
                ("error", ex.Message)), false);
        }
    }

    /// <summary>
    /// The measured tier for the role's local selector, or the reason it is unmeasured. A failed catalog query is
    /// itself a verdict — the fallback is the safe state — not an exception out of the preview.
    /// </summary>
    private async Task<(string? Catalog, string? Tier)> MeasureLocalTierAsync(TurnProfileContext context, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(context.Role))
            return (null, ConductorMessages.Text("turn.profile.tier.unmeasured#role"));
        if (catalog is null)
            return (null, ConductorMessages.Text("turn.profile.tier.unmeasured#catalog.unbound"));
        try
        {
            var resolved = await catalog.ResolveProfileAsync(
                new ProfileSelector(context.Role, context.WorkType, context.Scope, context.Stack, "local"), ct);
            return (resolved.ModelTier, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, ConductorMessages.Text("turn.profile.tier.unmeasured#query.failed",
                ("error", ex.Message)));
        }
    }

    private static Candidate OverrideStep(TurnProfileContext context, ExecutionProfileSnapshot snapshot)
    {
        if (!string.Equals(context.Intent, "do", StringComparison.Ordinal))
            return Candidate.Of("phase-override", Skipped, CodedText.Of("profile.step.skipped.intent",
                ConductorMessages.Text("turn.profile.step.override#skipped.intent", ("intent", context.Intent)),
                ("intent", context.Intent)));
        if (context.TaskNumber is not { } task || context.PhaseNumber is not { } phase)
            return Candidate.Of("phase-override", Skipped, CodedText.Of("profile.step.skipped.unbound",
                ConductorMessages.Text("turn.profile.step.override#skipped.unbound")));

        var matched = snapshot.FindOverride(context.Project!, task, phase);
        if (matched is null)
            return Candidate.Of("phase-override", Empty, CodedText.Of("profile.step.override.empty",
                ConductorMessages.Text("turn.profile.step.override#empty", ("project", context.Project),
                    ("task", task), ("phase", phase)),
                ("project", context.Project!), ("task", task), ("phase", phase)));

        if (string.Equals(context.PhaseStatus, "cancelled", StringComparison.OrdinalIgnoreCase))
            return Candidate.Of("phase-override", Skipped, CodedText.Of("profile.step.skipped.cancelled",
                ConductorMessages.Text("turn.profile.step.override#skipped.cancelled", ("profile", matched.Profile)),
                ("profile", matched.Profile)), matched.Profile);

        var origin = $"{context.Project} #{context.TaskNumber} F{context.PhaseNumber} override";
        return Bind(snapshot, "phase-override", "phase-override", matched.Profile, "profile.step.override.bound", origin,
            ("project", context.Project!), ("task", task), ("phase", phase));
    }

    private static Candidate PolicyStep(TurnProfileContext context, ExecutionProfileSnapshot snapshot)
    {
        var matching = snapshot.Rules
            .Where(r => r.Matches(context.Intent, context.WorkType, context.Scope, context.Stack))
            .OrderByDescending(r => r.Specificity)
            .ThenBy(r => r.Order)
            .ToList();
        var axes = $"intent={context.Intent} work_type={context.WorkType ?? "-"} scope={context.Scope ?? "-"} " +
                   $"stack={context.Stack ?? "-"}";

        if (matching.Count == 0)
            return Candidate.Of("policy", Empty, CodedText.Of("profile.step.policy.empty",
                ConductorMessages.Text("turn.profile.step.policy#empty", ("axes", axes),
                    ("count", snapshot.Rules.Count)),
                ("axes", axes), ("count", snapshot.Rules.Count)));

        var best = matching[0];
        // Two rules with equal specificity and equal order cannot both be the intended winner — and breaking the tie
        // by id would be seed-dependent, which the design forbids (§3.6).
        if (matching.Count > 1 && matching[1].Specificity == best.Specificity && matching[1].Order == best.Order)
        {
            var conflict = ConductorError.Rejected("profile.rule.ambiguous",
                    ConductorMessages.Text("profile.rule.ambiguous#dispatch", ("first", best.Describe()),
                        ("second", matching[1].Describe())))
                with
                { Extensions = ExecutionProfilePolicy.RuleAmbiguousParams(null, null, null, best.Describe(), matching[1].Describe()) };
            return Candidate.Fail("policy", ProfileSources.Policy(best.Id), best.Profile, conflict);
        }

        var origin = ConductorMessages.Text("turn.profile.step.policy#origin", ("rule", best.Describe()),
            ("count", matching.Count), ("axes", axes));
        return Bind(snapshot, "policy", ProfileSources.Policy(best.Id), best.Profile, "profile.step.policy.bound", origin,
            ("rule", best.Describe()), ("count", matching.Count), ("axes", axes));
    }

    private Candidate LaneStep(TurnProfileContext context, ExecutionProfileSnapshot snapshot)
    {
        LaneSeat? seat;
        try { seat = lanes.Load().Find(context.Project!, context.Lane!); }
        catch (Exception ex) when (ex is ConductorException or System.Data.Common.DbException)
        {
            return Candidate.Fail("lane-default", "lane-default", null,
                ConductorError.Instrument("turn.profile.lanes.unreadable",
                    ConductorMessages.Text("turn.profile.lanes.unreadable", ("error", ex.Message))));
        }

        var assigned = seat?.Profile;
        if (assigned is null)
            return Candidate.Of("lane-default", Empty, CodedText.Of("profile.step.lane.empty",
                ConductorMessages.Text("turn.profile.step.lane#empty", ("project", context.Project),
                    ("lane", context.Lane)),
                ("project", context.Project!), ("lane", context.Lane!)));

        var origin = ConductorMessages.Text("turn.profile.step.lane#origin", ("project", context.Project),
            ("lane", context.Lane));
        return Bind(snapshot, "lane-default", "lane-default", assigned, "profile.step.lane.bound", origin,
            ("project", context.Project!), ("lane", context.Lane!));
    }

    private static Candidate DefaultStep(ExecutionProfileSnapshot snapshot)
    {
        var fallbackName = snapshot.DefaultProfile;
        if (fallbackName is null)
            return Candidate.Of("global-default", Empty, CodedText.Of("profile.step.default.empty",
                ConductorMessages.Text("turn.profile.step.default#empty")));

        return Bind(snapshot, "global-default", "global-default", fallbackName, "profile.step.default.bound",
            ConductorMessages.Text("turn.profile.ref#default"));
    }

    /// <summary>
    /// Bind a named profile. A merged store always holds the target, but the guard is the same one the locked config
    /// imposed: a wave cannot be handed a name that resolves to nothing.
    /// </summary>
    private static Candidate Bind(ExecutionProfileSnapshot snapshot, string step, string source, string name,
        string boundCode, string origin, params (string, object?)[] originParams)
    {
        var resolved = snapshot.Find(name);
        if (resolved is not null)
            return new Candidate(step, Won, source, name, resolved,
                CodedText.Of(boundCode, origin + " -> '" + name + "'", [.. originParams, ("profile", name)]), null);
        return Candidate.Fail(step, source, name,
            ConductorError.Rejected("turn.profile.unresolved", ConductorMessages.Text("turn.profile.unresolved#missing",
                ("origin", origin), ("name", name))));
    }

    /// <param name="Source">Who chose the profile name — a step code, or <c>phase-override</c>/<c>policy:&lt;rule&gt;</c>/<c>lane-default</c>/<c>global-default</c>.</param>
    /// <param name="Detail">What the step concluded about itself — operator-facing, with its code.</param>
    /// <param name="Failure">Set only when the step is broken.</param>
    private sealed record Candidate(string Step, string Outcome, string? Source, string? ProfileName,
        ExecutionProfile? Profile, CodedText Detail, ConductorError? Failure)
    {
        internal static Candidate Of(string step, string outcome, CodedText detail, string? profileName = null) =>
            new(step, outcome, null, profileName, null, detail, null);

        internal static Candidate Fail(string step, string source, string? profileName, ConductorError failure)
        {
            var coded = CodedError.From(failure);
            return new Candidate(step, Broken, source, profileName, null, new CodedText(coded.Code, coded.Params, failure.ToString()), failure);
        }

        internal bool Filled => Outcome is Won or Broken;
    }

    private sealed record SlotVerdict(bool Ok, bool Definitional, ConductorError? Failure,
        long? LoadedContextTokens = null, string? LocalWindowSource = null, LocalUnloadReport? LocalUnload = null,
        LocalTurnBudget? LocalBudget = null);
}
