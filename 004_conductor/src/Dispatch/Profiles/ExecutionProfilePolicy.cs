using System.Text.RegularExpressions;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Probes;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// The Execution Profiles validity and binding policy: shape, effort and slot
/// rules ahead of any write, both model gates (curation, launch-time
/// availability), turn-launchability across the old 3-runner space and
/// local-runner eligibility down to the certified window. Profile and model
/// primitives only — no child process, no lease grant.
/// </summary>
public static partial class ExecutionProfilePolicy
{
    /// <summary>
    /// Reserved as profile names so the namespace stays open for richer
    /// overrides later — a profile never shadows surface control.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedNames =
        ["rules", "overrides", "default", "preview"];

    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,62}$")]
    private static partial Regex Slug();

    /// <summary>Name shape: a UI-created slug, reserved names refused.</summary>
    public static void RequireName(string name)
    {
        if (!Slug().IsMatch(name))
        {
            throw Reject("profile.name.invalid", ConductorMessages.Text("profile.name.invalid", ("name", name)));
        }

        if (ReservedNames.Contains(name, StringComparer.Ordinal))
        {
            throw Reject("profile.name.reserved", ConductorMessages.Text("profile.name.reserved",
                ("name", name), ("reserved", string.Join(", ", ReservedNames))));
        }
    }

    /// <summary>
    /// Create/edit validity: profile name, per-slot catalog / model / effort
    /// shape, and the slot topology the shape pass cannot see.
    /// </summary>
    public static void RequireShape(ExecutionProfile profile, IMeasuredEffortSource efforts)
    {
        RequireName(profile.Name);
        foreach ((string slot, ModelSpec spec) in profile.Slots())
        {
            RequireSpecShape(profile.Name, slot, spec, efforts);
        }
        RequireSlots(profile);
    }

    /// <summary>One slot's shape: catalog vocabulary, model, surface, effort.</summary>
    public static void RequireSpecShape(string name, string slot, ModelSpec spec, IMeasuredEffortSource efforts)
    {
        if (!ExecutionProfileVocabulary.Catalogs.Contains(spec.Catalog, StringComparer.Ordinal))
        {
            throw Reject("profile.catalog.unknown", ConductorMessages.Text("profile.catalog.unknown",
                ("label", Label(name, slot)), ("catalog", spec.Catalog),
                ("catalogs", string.Join(" | ", ExecutionProfileVocabulary.Catalogs))));
        }

        if (string.IsNullOrWhiteSpace(spec.ModelId))
        {
            throw Reject("profile.model.required", ConductorMessages.Text("profile.model.required",
                ("label", Label(name, slot))));
        }

        RequireSurface(name, slot, spec);
        RequireEffort(name, slot, spec, efforts);
    }

    /// <summary>
    /// The per-model surface declaration: every value inside the symmetric
    /// effort-set vocabulary. Composers classify surfaces downstream; this
    /// only refuses the unknowable at the door.
    /// </summary>
    public static void RequireSurface(string name, string slot, ModelSpec spec)
    {
        ExecutionProfileVocabulary.SurfaceSet(Label(name, slot), spec.Surfaces);
    }

    /// <summary>
    /// Slot topology: a fallback must differ from its primary in catalog,
    /// model or effort (one effort opinion per model), and two local-catalog
    /// slots in one ordered call are refused — the single-occupant invariant
    /// the pool enforces per runner.
    /// </summary>
    public static void RequireSlots(ExecutionProfile profile)
    {
        ModelSpec? fallback = profile.Fallback;
        if (fallback == null)
        {
            return;
        }

        if (fallback.SameAs(profile.Primary))
        {
            throw Reject("profile.fallback.invalid", ConductorMessages.Text("profile.fallback.invalid#same",
                ("name", profile.Name), ("fallback", fallback.Describe())));
        }

        if (profile.Primary.IsLocal && fallback.IsLocal)
        {
            throw Reject("profile.fallback.invalid", ConductorMessages.Text("profile.fallback.invalid#local",
                ("name", profile.Name)));
        }
    }

    /// <summary>
    /// Effort (profile slot or per-rule model override): LM Studio slots
    /// demand a measured, selectable level (spec.local-effort-validation);
    /// hosted slots only need vocabulary shape — cli-effort-overrides already
    /// put the shape on hosted efforts, exactness lives in each CLI.
    /// </summary>
    public static void RequireEffort(string name, string slot, ModelSpec spec, IMeasuredEffortSource efforts)
    {
        string? effort = spec.Effort;
        if (effort == null)
        {
            return;
        }

        if (spec.IsLocal)
        {
            LocalEffortGate.Require(Label(name, slot), spec, efforts);
            return;
        }

        if (!ExecutionProfileVocabulary.Efforts.Contains(effort, StringComparer.Ordinal))
        {
            throw Reject("turn.profile.effort.invalid", ConductorMessages.Text("turn.profile.effort.invalid#set",
                ("label", Label(name, slot)), ("effort", effort),
                ("efforts", string.Join(" | ", ExecutionProfileVocabulary.Efforts))));
        }
    }

    /// <summary>
    /// Launch-time availability: the slot's model must be curated in its
    /// catalog (enabled or not) AND not disabled. A profile never fails at
    /// write time on model absence — this is where it fails, before any lease.
    /// </summary>
    public static ModelEntry RequireModelAvailable(string name, string slot, ModelSpec spec,
        IModelConfigStore models)
    {
        ModelEntry entry = RequireModelCurated(name, slot, spec, models);
        if (!entry.Enabled)
        {
            throw Reject("turn.profile.model.unavailable", ConductorMessages.Text("turn.profile.model.unavailable#disabled",
                ("label", Label(name, slot)), ("model", entry.Id), ("catalog", spec.Catalog)));
        }
        return entry;
    }

    /// <summary>
    /// The curation half of the launch-time gate, on its own — the cron
    /// submit asks it at deferred due time while its own pending selector
    /// decides disabled-ness under one lock bundle (cron-operator-surface).
    /// </summary>
    public static ModelEntry RequireModelCurated(string name, string slot, ModelSpec spec,
        IModelConfigStore models)
    {
        string baseId = TurnProfileEvidence.BaseModelId(spec.ModelId);
        ModelEntry? entry = models.Get(spec.Catalog).Models
            .FirstOrDefault(m => string.Equals(m.Id, baseId, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            throw Reject("turn.profile.model.unavailable", ConductorMessages.Text("turn.profile.model.unavailable#uncurated",
                ("label", Label(name, slot)), ("model", baseId), ("catalog", spec.Catalog)));
        }

        return entry;
    }

    /// <summary>
    /// One (profile, model) against the CURRENT runner space: the static
    /// shape pass that is runner-neutral at authoring time (the CLI/editor
    /// door) must be refused before lease acquisition when the space cannot
    /// execute it today — disabling LM Studio after saving a local profile
    /// fails here, never with an acquired lease leaking. Returns the launch
    /// runner on success.
    /// </summary>
    public static string RequireTurnLaunchable(string name, string slot, ModelSpec spec,
        string where, bool localCatalogEnabled)
    {
        string? runner = ExecutionProfileVocabulary.TurnRunnerOf(spec.Catalog, localCatalogEnabled);
        if (runner != null)
        {
            return runner;
        }

        string launchable = string.Join(" | ",
            ExecutionProfileVocabulary.TurnLaunchableFor(localCatalogEnabled));
        throw Reject("turn.profile.catalog.not.launchable",
            ConductorMessages.Text("turn.profile.catalog.not.launchable#runner",
                ("label", Label(name, slot)), ("catalog", spec.Catalog), ("where", where),
                ("launchable", launchable)));
    }

    /// <summary>
    /// Every slot of one profile — what the resolve door calls for the bound
    /// profile when the matched rule carries no model override of its own.
    /// </summary>
    public static void RequireTurnLaunchable(ExecutionProfile profile, string where,
        bool localCatalogEnabled)
    {
        foreach ((string slot, ModelSpec spec) in profile.Slots())
        {
            RequireTurnLaunchable(profile.Name, slot, spec, where, localCatalogEnabled);
        }
    }

    /// <summary>
    /// do-owned slice: the intent axis is a launch-time input, not resolve
    /// output, so a plan lease can never run a local model. Shared verbatim
    /// by model-override-rules' direct method-rule turn against the same
    /// exit, not duplicated at the seam.
    /// </summary>
    public static void RequireLocalIntent(string name, string slot, ModelSpec spec, string intent)
    {
        if (!spec.IsLocal || string.Equals(intent, "do", StringComparison.Ordinal))
        {
            return;
        }

        throw Reject("turn.profile.catalog.not.launchable",
            ConductorMessages.Text("turn.profile.catalog.not.launchable#intent",
                ("label", Label(name, slot)), ("do", "do"), ("intent", intent)));
    }

    /// <summary>
    /// Every slot of the bound profile under a resolved verify axis — the
    /// line is the verify lane, and never an LM Studio slot. Runs before
    /// RequireLocalCertified at the door so a not-yet-measured catalog
    /// reports "do-owned slice", not "local not in the slice".
    /// </summary>
    public static void RequireLocalBindable(ExecutionProfile profile, RuleAxis intentAxis, string where)
    {
        if (!intentAxis.Matches("verify"))
        {
            return;
        }

        foreach ((string slot, ModelSpec spec) in profile.Slots())
        {
            if (!spec.IsLocal)
            {
                continue;
            }

            throw Reject("turn.profile.catalog.not.launchable",
                ConductorMessages.Text("turn.profile.catalog.not.launchable#bindable",
                    ("label", Label(profile.Name, slot)), ("where", where),
                    ("axis", intentAxis.Serialize()), ("do", "do")));
        }
    }

    /// <summary>
    /// The certified-local line (spec.local-runner-eligibility,
    /// model-quality-evidence): every phase axis the method stamps for the
    /// LM Studio slot must resolve to tier "local". A resolved tier below
    /// the line or no scored row at all both refuse live (the first before a
    /// lease, the second before launch) and both name model + axes + the
    /// phase command.
    /// </summary>
    public static void RequireLocalCertified(string name, string slot, ModelSpec spec,
        string? resolvedTier, string? unmeasured, string phaseAxes)
    {
        if (!spec.IsLocal || string.Equals(resolvedTier, "local", StringComparison.Ordinal))
        {
            return;
        }

        string message = resolvedTier != null
            ? ConductorMessages.Text("turn.profile.local.not.certified#tier",
                ("label", Label(name, slot)), ("axes", phaseAxes), ("tier", resolvedTier))
            : ConductorMessages.Text("turn.profile.local.not.certified#unmeasured",
                ("label", Label(name, slot)), ("axes", phaseAxes),
                ("unmeasured", unmeasured ?? ConductorMessages.Text("turn.profile.tier.unmeasured#not.run")));
        throw Reject("turn.profile.local.not.certified", message);
    }

    /// <summary>
    /// Certified local with no usable window at the door: the measured
    /// loaded_context_length is unread or below the runner's tool-capable
    /// floor — refuse before a lease, with both numbers in the error,
    /// regardless of the caller-declared ConductorBudget (which may be
    /// lying). The post-load revalidation in ClaudeLocalRunner.Launch owns
    /// the same predicate against the actually-loaded window.
    /// </summary>
    public static void RequireLocalWindow(string name, string slot, ModelSpec spec, long? loadedContextTokens,
        string detail, LocalTurnBudget budget)
    {
        if (!spec.IsLocal)
        {
            return;
        }

        if (loadedContextTokens is not { } loaded)
        {
            throw Reject("turn.profile.local.window.unusable",
                ConductorMessages.Text("turn.profile.local.window.unusable#unread",
                    ("label", Label(name, slot)), ("detail", detail)));
        }

        if (ClaudeLocalRunner.WindowUnusable(budget, loaded) is { } unusable)
        {
            throw Reject("turn.profile.local.window.unusable",
                ConductorMessages.Text("turn.profile.local.window.unusable#reserve",
                    ("label", Label(name, slot)), ("unusable", unusable)));
        }
    }

    private static string Label(string name, string slot) =>
        ConductorMessages.Text("turn.profile.label", ("name", name), ("slot", slot));

    private static ConductorException Reject(string code, string message) =>
        ConductorException.Rejected(code, message, null, null);

    /// <summary>
    /// One more axis beyond the shared vocabulary: no same-specificity
    /// same-order overlap at write (spec.rule-resolution-order).
    /// </summary>
    public static void RequireUnambiguous(ExecutionProfileRule candidate,
        IEnumerable<ExecutionProfileRule> existing)
    {
        ExecutionProfileRule? clash = existing.FirstOrDefault(
            r => r.Id != candidate.Id && r.Specificity == candidate.Specificity
                && r.Order == candidate.Order && r.Overlaps(candidate));
        if (clash != null)
        {
            throw ConductorException.Rejected("profile.rule.ambiguous",
                ConductorMessages.Text("profile.rule.ambiguous#write", ("specificity", candidate.Specificity),
                    ("order", candidate.Order), ("clash", clash.Describe())),
                null, RuleAmbiguousParams(candidate.Specificity, candidate.Order, clash.Describe(), null, null));
        }
    }

    public static IReadOnlyDictionary<string, object?> RuleAmbiguousParams(int? specificity, int? order,
        string? clash, string? first, string? second) =>
        ErrorParams.Of(
            ("specificity", specificity),
            ("order", order),
            ("clash", clash),
            ("first", first),
            ("second", second));
}
