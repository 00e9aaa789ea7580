using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;
using System.Data.Common;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// The whole operator-facing execution-profile vocabulary: profiles, the default, rules, per-phase overrides, and a profile's
/// retirement. Every invariant Dispatch needs sits here, behind one service, so the dashboard renders decisions it
/// does not make and no caller re-implements them.
/// <para>
/// Retiring a profile refuses while the default, a rule, an override, or a lane seat references it.
/// </para>
/// </summary>
public sealed class ExecutionProfileService(
    IExecutionProfileStore store,
    IModelConfigStore models,
    ILaneSeatStore lanes,
    TimeProvider? timeProvider = null,
    IOptions<ConductorOptions>? options = null,
    LocalModelSettings? local = null,
    IMeasuredEffortSource? efforts = null)
{
    /// <summary>
    /// Whether the Local model catalog is an enabled provider, resolved from the local model settings together with the
    /// configured <c>ConductorOptions</c>.
    /// </summary>
    private bool LocalCatalogEnabled => LocalModelSettings.CatalogEnabledOf(local, options?.Value);

    public IReadOnlyList<ExecutionProfile> ListProfiles() =>
        store.Snapshot().Profiles.Values.OrderBy(static p => p.Name, StringComparer.Ordinal).ToList();

    /// <summary>The catalogs, sequence targets, and member vocabularies the dashboard picker draws from.</summary>
    public ExecutionProfileVocabularyView GetVocabulary()
    {
        var enabled = LocalCatalogEnabled;
        return new ExecutionProfileVocabularyView(
            Catalogs: ExecutionProfileVocabulary.Catalogs,
            TurnLaunchable: ExecutionProfileVocabulary.TurnLaunchableFor(enabled),
            Surfaces: ExecutionProfileVocabulary.SurfaceMembers,
            Efforts: ExecutionProfileVocabulary.Efforts,
            // Measured tiers only behind the enabled state: a disabled catalog offers nothing.
            LocalEfforts:
                enabled
                    ? [.. models.Get("local").Models.Select(m => LocalEffortGate.Read(m.Id, efforts))]
                    : []);
    }

    /// <summary>
    /// Insert or replace a profile. Every catalog member is validated against the model catalog; a member that is curated
    /// but disabled is enabled together with the write.
    /// </summary>
    public ExecutionProfileWrite UpsertProfile(string name, ModelSpecBody primary, ModelSpecBody? fallback = null)
    {
        var key = (name ?? "").Trim().ToLowerInvariant();
        if (primary is null)
        {
            throw ConductorException.Rejected("profile.primary.required", ConductorMessages.Text("profile.primary.required",
                ("name", key), ("shape", "{primary, fallback?}")));
        }

        var profile = new ExecutionProfile(key, Normalize(primary), timeProvider?.GetUtcNow() ?? DateTimeOffset.UtcNow,
            fallback is null ? null : Normalize(fallback));
        ExecutionProfilePolicy.RequireShape(profile, efforts);

        // Curation commits together with the profile it serves: the members disabled in their catalog are captured now and
        // enabled only after the gates below pass and the profile is written.
        return store.Atomically(snapshot =>
        {
            var closed = new List<(string Slot, ModelSpec Spec, ModelEntry Entry)>();
            foreach (var (slot, spec) in profile.Slots())
            {
                var catalog = ExecutionProfilePolicy.RequireModelCurated(profile.Name, slot, spec, models);
                if (catalog is { Enabled: false })
                {
                    closed.Add((slot, spec, catalog));
                }
            }

            // Gated after curation, before the write: a profile something already references must stay turn-launchable.
            var referenced = References(snapshot, profile.Name);
            if (referenced.Count > 0)
            {
                ExecutionProfilePolicy.RequireTurnLaunchable(profile,
                    ConductorMessages.Text("turn.profile.where#in.use", ("references", string.Join("; ", referenced))),
                    LocalCatalogEnabled);
            }

            // An edit on a profile the default or a rule already names must keep those bindings valid.
            RequireLocalBindableWhereReferenced(snapshot, profile);
            store.UpsertProfile(profile);

            return new ExecutionProfileWrite(profile, EnableClosedModels(closed));
        });
    }

    /// <summary>
    /// Enable each disabled member on its provider catalog, and name the members that changed, so a profile
    /// edit that reaches for a disabled catalog entry re-opens it deliberately.
    /// </summary>
    private List<EnabledModel> EnableClosedModels(List<(string Slot, ModelSpec Spec, ModelEntry Entry)> closed)
    {
        var enabled = closed.Select(c => new EnabledModel(c.Slot, c.Spec.Catalog, c.Entry.Id)).ToList();
        foreach (var byCatalog in closed.GroupBy(c => c.Spec.Catalog, StringComparer.Ordinal))
        {
            models.UpdateCuration(byCatalog.Key,
                [.. byCatalog.DistinctBy(c => c.Entry.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(c => new ModelCurationUpdate(c.Entry.Id, true, c.Entry.Order, null))]);
        }
        return enabled;
    }

    private static ModelSpec Normalize(ModelSpecBody body) => new(
        (body.Catalog ?? "").Trim().ToLowerInvariant(),
        (body.ModelId ?? "").Trim(),
        // Case-normalized like catalog and surface members, so an upsert's stored vocabulary stays canonical.
        string.IsNullOrWhiteSpace(body.Effort) ? null : body.Effort!.Trim().ToLowerInvariant(),
        body.Surfaces is null ? null : ExecutionProfileVocabulary.OrderSurfaces(body.Surfaces.Select(s => (s ?? "").Trim().ToLowerInvariant())));

    /// <summary>
    /// The local-binding gate over the profile an upsert is about to store, applied to every binding that already names it:
    /// the configured default when the edited name is the default profile, and each rule that routes to it.
    /// </summary>
    private static void RequireLocalBindableWhereReferenced(ExecutionProfileSnapshot snapshot, ExecutionProfile profile)
    {
        if (string.Equals(snapshot.DefaultProfile, profile.Name, StringComparison.OrdinalIgnoreCase))
        {
            ExecutionProfilePolicy.RequireLocalBindable(profile, RuleAxis.Any,
                ConductorMessages.Text("turn.profile.where#default.as"));
        }
        foreach (var rule in snapshot.Rules.Where(r => string.Equals(r.Profile, profile.Name, StringComparison.OrdinalIgnoreCase)))
        {
            ExecutionProfilePolicy.RequireLocalBindable(profile, rule.Intent,
                ConductorMessages.Text("turn.profile.ref#rule", ("id", rule.Id)));
        }
    }

    /// <summary>
    /// Refuses while anything still names the profile. Reads and the referenced existence check share one Atomically, so an
    /// override cannot land on the name between "nothing references it" and "delete it".
    /// </summary>
    public void DeleteProfile(string name) => store.Atomically(snapshot =>
    {
        var profile = snapshot.Find(name) ?? throw NotFound(ConductorMessages.Text("turn.profile.ref#profile", ("name", name)));

        if (string.Equals(snapshot.DefaultProfile, profile.Name, StringComparison.OrdinalIgnoreCase))
        {
            throw DefaultRequired(ConductorMessages.Text("profile.default.required#delete.profile", ("name", profile.Name)));
        }

        var references = References(snapshot, profile.Name);
        if (references.Count > 0)
        {
            throw ConductorException.Conflict("profile.in.use",
                ConductorMessages.Text("profile.in.use", ("name", profile.Name), ("references", string.Join("; ", references))),
                null, ErrorParams.Of(("name", profile.Name), ("references", references.ToArray())));
        }

        return store.DeleteProfile(profile.Name);
    });

    // ------------------------------------------------------------------ resolution vocabulary

    public IReadOnlyList<ExecutionProfileRule> ListRules() => store.Snapshot().Rules;

    /// <summary>
    /// Create (<paramref name="id"/> null) or replace a rule at an explicit priority. Validated: both axes, the stored profile,
    /// effort, and overlap-free ambiguity against the rules standing alongside it. Every read and the store write share one
    /// Atomically.
    /// </summary>
    public ExecutionProfileRule SaveRule(int? id, int? order, string? intent, string? workType, string? scope, string? stack,
        string? profile) =>
        store.Atomically(snapshot => SaveRule(snapshot, id, order, intent, workType, scope, stack, profile));

    private ExecutionProfileRule SaveRule(ExecutionProfileSnapshot snapshot, int? id, int? order, string? intent,
        string? workType, string? scope, string? stack, string? profile)
    {
        if (id is { } existingId && snapshot.Rules.All(r => r.Id != existingId))
        {
            throw NotFound(ConductorMessages.Text("turn.profile.ref#rule", ("id", existingId)));
        }
        // Required: no "append" default exists, and a missing priority must never be invented by the store.
        if (order is null)
        {
            throw ConductorException.Rejected("profile.rule.order.required",
                ConductorMessages.Text("profile.rule.order.required"));
        }
        var intentAxis = RuleAxis.Parse(intent, "intent");
        if (intentAxis.Values?.FirstOrDefault(v => !TurnIntent.All.Contains(v, StringComparer.Ordinal)) is { } badIntent)
        {
            throw ConductorException.Rejected("profile.rule.intent.invalid",
                ConductorMessages.Text("profile.rule.intent.invalid", ("intent", badIntent), ("intents", string.Join(" | ", TurnIntent.All))));
        }

        var target = snapshot.Find(profile) ?? throw ReferenceNotFound(
            ConductorMessages.Text("turn.profile.ref#binding.rule"), profile);
        ExecutionProfilePolicy.RequireTurnLaunchable(target,
            ConductorMessages.Text("turn.profile.where#rule.write"), LocalCatalogEnabled);
        // Before uniqueness or store write.
        ExecutionProfilePolicy.RequireLocalBindable(target, intentAxis,
            ConductorMessages.Text("turn.profile.ref#binding.rule"));
        var rule = new ExecutionProfileRule(id ?? 0, order.Value, intentAxis, RuleAxis.Parse(workType, "work_type"),
            RuleAxis.Parse(scope, "scope"), RuleAxis.Parse(stack, "stack"), target.Name, timeProvider?.GetUtcNow() ?? DateTimeOffset.UtcNow);
        ExecutionProfilePolicy.RequireUnambiguous(rule, snapshot.Rules);
        return store.SaveRule(rule);
    }

    /// <summary>Deleting a rule only adds fallthrough; no task is affected until the next turn.</summary>
    public void DeleteRule(int id)
    {
        if (!store.DeleteRule(id))
        {
            throw NotFound(ConductorMessages.Text("turn.profile.ref#rule", ("id", id)));
        }
    }

    public IReadOnlyList<PhaseProfileOverride> ListOverrides() => store.Snapshot().Overrides;

    /// <summary>Target: the operator names the project, task and phase.</summary>
    public PhaseProfileOverride SetOverride(string project, int taskNumber, int phaseNumber, string profile)
    {
        var projectSlug = (project ?? "").Trim().ToLowerInvariant();
        if (projectSlug.Length == 0 || taskNumber <= 0 || phaseNumber <= 0)
        {
            throw ConductorException.Rejected("profile.override.key.required",
                ConductorMessages.Text("profile.override.key.required"));
        }
        return store.Atomically(snapshot =>
        {
            var target = snapshot.Find(profile) ?? throw ReferenceNotFound("override", profile);
            ExecutionProfilePolicy.RequireTurnLaunchable(target,
                ConductorMessages.Text("turn.profile.where#override.write"), LocalCatalogEnabled);
            var entry = new PhaseProfileOverride(projectSlug, taskNumber, phaseNumber, target.Name, timeProvider?.GetUtcNow() ?? DateTimeOffset.UtcNow);
            store.UpsertOverride(entry);
            return entry;
        });
    }

    public void DeleteOverride(string project, int taskNumber, int phaseNumber)
    {
        if (!store.DeleteOverride((project ?? "").Trim(), taskNumber, phaseNumber))
        {
            throw NotFound($"override {project} #{taskNumber} F{phaseNumber}");
        }
    }

    /// <summary>The configured default name.</summary>
    public string GetDefault() => store.Snapshot().DefaultProfile;

    /// <summary>
    /// Settable only to a turn-launchable, locally bindable profile whose every member is available: the default is
    /// what an unrouted lane falls back to.
    /// </summary>
    public string SetDefault(string profile) => store.Atomically(snapshot =>
    {
        var target = snapshot.Find(profile) ?? throw ReferenceNotFound(
            ConductorMessages.Text("turn.profile.ref#default"), profile);
        // Before the entry probes: an operator should be told the write itself is out of scope, not that the model is
        // unreachable.
        ExecutionProfilePolicy.RequireTurnLaunchable(target,
            ConductorMessages.Text("turn.profile.ref#default"), LocalCatalogEnabled);
        // Local members included: the default is the universal fallback, not only rule bindings.
        ExecutionProfilePolicy.RequireLocalBindable(target, RuleAxis.Any,
            ConductorMessages.Text("turn.profile.where#default.as"));

        foreach (var (slot, spec) in target.Slots())
        {
            ExecutionProfilePolicy.RequireModelAvailable(target.Name, slot, spec, models);
        }

        store.SetDefault(target.Name);
        return target.Name;
    });

    /// <summary>
    /// The default profile's only retirement shape, and it is refused: every other write path trusts that some profile is
    /// always the default.
    /// </summary>
    public void DeleteDefault() => throw DefaultRequired(ConductorMessages.Text("profile.default.required#delete"));

    private List<string> References(ExecutionProfileSnapshot snapshot, string name)
    {
        var references = new List<string>();
        if (string.Equals(snapshot.DefaultProfile, name, StringComparison.OrdinalIgnoreCase))
        {
            references.Add(ConductorMessages.Text("turn.profile.ref#default"));
        }
        references.AddRange(snapshot.Rules.Where(r => string.Equals(r.Profile, name, StringComparison.OrdinalIgnoreCase))
            .Select(r => ConductorMessages.Text("turn.profile.ref#rule", ("id", r.Id))));
        references.AddRange(snapshot.Overrides.Where(o => string.Equals(o.Profile, name, StringComparison.OrdinalIgnoreCase))
            .Select(o => $"override {o.Project} #{o.TaskNumber} F{o.PhaseNumber}"));
        // A lane store that cannot be read is reported as a reference the profile cannot be deleted under rather than
        // escaping as a 500.
        try
        {
            references.AddRange(lanes.Load().Seats.Where(s => string.Equals(s.Profile, name, StringComparison.OrdinalIgnoreCase))
                .Select(s => ConductorMessages.Text("turn.profile.ref#lane", ("project", s.Project), ("lane", s.Lane))));
        }
        catch (Exception ex) when (ex is ConductorException or DbException)
        {
            references.Add(ConductorMessages.Text("turn.profile.ref#lanes.unreadable", ("error", ex.Message)));
        }
        return references;
    }

    private static ConductorException NotFound(string what) => ConductorException.NotFound("profile.not.found",
        ConductorMessages.Text("profile.not.found", ("what", what)));

    /// <summary>
    /// A binding names a profile that does not exist: reported as <c>Rejected</c> rather than <c>NotFound</c>.
    /// </summary>
    private static ConductorException ReferenceNotFound(string binding, string? profile) => ConductorException.Rejected("profile.reference.not.found",
        ConductorMessages.Text("profile.reference.not.found", ("binding", binding), ("profile", profile ?? "")));

    private static ConductorException DefaultRequired(string reason) =>
        ConductorException.Rejected("profile.default.required", reason);
}
