/*
 * Drives a probe campaign from creation to publication, with the campaign store as the only shared
 * state. Create validates the model and arms, freezes a fixture version for each arm that routes
 * to a fixture, and reads the review scenario's criterion version. It then resolves per-arm
 * budgets, stores the record and hands it to the runner. Decide applies an operator's continue or
 * stop at the operator gate through a transition that only succeeds from AwaitingOperator. Publish
 * checks the evidence reference and the derivable run groups, derives each group in order and
 * records either a stop reason or the published state.
 */
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Review;
using PriroTec.ProbeSuite.Campaigns;
using PriroTec.ProbeSuite.State;
using PriroTec.ProbeSuite.Suite;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Probe kampanyasının iş mantığı — sağlayıcı protokolünden bağımsız.
/// Hangi arm'ların kapı, hangilerinin atlanan olduğu bir arm etiketinden
/// okunur (bkz. <see cref="CampaignArms.CanaryOf" />); kendi bayrağı yoktur.
/// </summary>
public sealed class ProbeCampaignService
{
    /// <summary>
    /// Web defaults give camelCase property names; these options are used only to serialize the
    /// stored setup JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every method rereads the campaign from this store after writing, so callers get the
    /// persisted record rather than the local copy.
    /// </summary>
    private readonly IProbeCampaignStore store;
    /// <summary>
    /// Advance is called only after a campaign is first stored and after a successful continue
    /// decision.
    /// </summary>
    private readonly ProbeCampaignRunner runner;
    private readonly IEnvelopeProfileStore envelopes;
    private readonly ProbeDeriveService derive;
    private readonly IEvidenceRefVerifier evidence;
    private readonly IDiskSamplingReader diskSampling;
    private readonly IProbeFixtureStore fixtures;

    public ProbeCampaignService(
        IProbeCampaignStore store,
        ProbeCampaignRunner runner,
        IEnvelopeProfileStore envelopes,
        ProbeDeriveService derive,
        IEvidenceRefVerifier evidence,
        IDiskSamplingReader diskSampling,
        IProbeFixtureStore fixtures)
    {
        this.store = store;
        this.runner = runner;
        this.envelopes = envelopes;
        this.derive = derive;
        this.evidence = evidence;
        this.diskSampling = diskSampling;
        this.fixtures = fixtures;
    }

    /// <summary>
    /// Returns either a rejection or the stored record; a non-null id replaces the generated GUID
    /// and is used by BeginCampaign.
    /// </summary>
    public ProbeOutcome<ProbeCampaignRecord> Create(CreateCampaignBody body, string? id = null)
    {
        if (string.IsNullOrWhiteSpace(body.Model))
        {
            return ProbeErrors.ModelRequired();
        }

        // Arms are trimmed and lower-cased, so " Foo " becomes "foo"; a null or empty list falls
        // back to the default arm set.
        var arms = body.Arms is { Count: > 0 }
            ? body.Arms.Select(a => a.Trim().ToLowerInvariant()).ToList()
            : CampaignArms.Default.ToList();
        // Holds only the canary cases and budgets, so the per-arm lookups in RejectArms and
        // ResolveBudgets can run before the full setup exists; this object is not the one stored.
        var setupProbe = new CampaignSetup
        {
            CanaryCases = body.CanaryCases,
            Budgets = body.Budgets,
        };

        // Arm validation runs before any fixture or scenario lookup, so invalid input touches no
        // store.
        var rejection = RejectArms(arms, body, setupProbe);
        if (rejection is not null)
        {
            return rejection;
        }

        // Fikstüre güdülen arm'ın sürüm kimliği, koşu başlamadan DONDURULUR
        // (ADR 0007) — ölçüm boyunca değişmez. (ADR 0010) Kimlik ARM'IN GÜDÜĞÜ
        // PROBEUN KENDİ fikstürüne çözülür (⟨arm⟩ = ⟨probe⟩:⟨axis⟩ → Probe);
        // sabit kodlanmış tek fikstür, ölçmeyeceği probelar için de
        // üretilmiş olurdu. Kimlik olmayınca serbest koşu fikstürsüz
        // ilerler.
        var fixtureVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arms with no axes, or whose first axis has no fixture scenario, run without a fixture. A
        // scenario with no stored version rejects the whole campaign.
        foreach (var arm in arms)
        {
            var axes = CampaignArms.AxesOfArm(arm);
            if (axes.Count == 0)
            {
                continue;
            }

            // Only the arm's first axis is used to find the scenario.
            var scenario = AxisRoutingProbeExecutionService.FixtureScenarioOf([axes[0]]);
            if (scenario is null)
            {
                continue;
            }

            var version = fixtures.Latest(scenario);
            if (version is null)
            {
                return ProbeErrors.FixtureMissing(scenario);
            }

            fixtureVersions[arm] = version.Id;
        }

        string criterion;
        try
        {
            // A scenario without certification falls back to a fixed placeholder string. Only
            // failures that ExpectedFailures classifies as expected become a ScenarioUnreadable
            // rejection; any other exception propagates.
            criterion = ReviewCliScenario.Load(null).Certification?.CriterionVersion ?? "surumsuz";
        }
        catch (Exception x) when (ExpectedFailures.IsExpected(x))
        {
            return ProbeErrors.ScenarioUnreadable(x.Message);
        }

        var budgets = ResolveBudgets(arms, body, setupProbe);
        // DiskSampling is attached after BuildCampaign and is read with the trimmed model key, the
        // same key the record stores.
        var campaign = BuildCampaign(body, arms, budgets, fixtureVersions, criterion) with
        {
            DiskSampling = diskSampling.Read(body.Model.Trim()),
        };
        // The override happens after BuildCampaign, so the GUID it generated is discarded.
        if (id is not null) campaign = campaign with { Id = id };
        // The record must be stored before Advance, so the runner can find it by id.
        store.Upsert(campaign);
        runner.Advance(campaign.Id);
        return campaign;
    }

    /// <summary>Kampanyayi verilen kimlikle baslatir; kimlik doluysa <see cref="RunAlreadyExistsException"/>,
    /// red <see cref="SuiteException"/> olur.</summary>
    public ProbeCampaignRecord BeginCampaign(string id, CampaignConfig config)
    {
        // The existence check and the Upsert inside Create are separate store calls.
        if (store.Get(id) is not null) throw new RunAlreadyExistsException(id);
        var outcome = Create(config.Body, id);
        // A rejection becomes a SuiteException carrying its code and message; with no rejection,
        // Value is set.
        return outcome.Rejection is { } r ? throw new SuiteException(r.Code, r.Error.Message) : outcome.Value!;
    }

    public ProbeCampaignRecord? LoadCampaign(string id) => store.Get(id);

    /// <summary>
    /// Only a campaign waiting at the operator gate accepts a decision. Any other status, or a lost
    /// race, yields a gate-closed rejection.
    /// </summary>
    public ProbeOutcome<ProbeCampaignRecord> Decide(string id, DecideBody body)
    {
        var campaign = store.Get(id);
        if (campaign is null)
        {
            return ProbeErrors.CampaignNotFound(id);
        }

        // Kapı dışı karar yok sayılmaz; iddialı yanıtla reddedilir.
        if (campaign.Status != CampaignStatus.AwaitingOperator)
        {
            return ProbeErrors.GateClosed(
                CampaignStatusSlugs.ToSlug(campaign.Status),
                ConductorMessages.Text("probe.campaign.gate.closed#part.canary"));
        }

        var now = DateTimeOffset.UtcNow;
        // A null or false Continue both mean stop.
        if (body.Continue is not true)
        {
            // The display text substitutes a fallback for a missing reason, while the coded
            // parameter keeps body.Reason as given, including null. The write succeeds only if the
            // stored status is still AwaitingOperator.
            var stopped = store.TryTransition(
                campaign.WithReason(CampaignReason.Of(
                    CodedText.Of(
                        "probe.campaign.operator.stopped",
                        ConductorMessages.Text(
                            "probe.campaign.operator.decision#stopped",
                            ("reason", body.Reason ?? ConductorMessages.Text("probe.campaign.operator.decision#part.reason.none"))),
                        ("reason", body.Reason))))
                    with { Status = CampaignStatus.Stopped, UpdatedAt = now },
                CampaignStatus.AwaitingOperator);
            // Rota okuyanla yarış: geçişi başka bir hat önden yaptıysa bu
            // karar uygulanmaz, kapının o anki durumu bildirilir (ADR 0009).
            return stopped ? store.Get(id)! : GateClosedMeanwhile(id);
        }

        // If no gating canary is found, no step receives the operator decision text; only the
        // status and reason change.
        var gate = ProbeCampaignPlanner.GatingCanary(campaign);
        var reason = body.Reason ?? ConductorMessages.Text("probe.campaign.operator.decision#part.reason.none");

        // Kararın gerekçesi, kapıyı tutan rolün adımlarına da yazılır; durum
        // geçişiyle aynı atomik yazımda.
        var continuing = campaign.WithReason(CampaignReason.Of(
                CodedText.Of(
                    "probe.campaign.operator.continued",
                    ConductorMessages.Text("probe.campaign.operator.decision#continued", ("reason", reason)),
                    ("reason", body.Reason))))
            with
            {
                // Steps of the gating role get the decision text in the same write as the status
                // change, so one is never stored without the other.
                Status = CampaignStatus.Running,
                Steps = campaign.Steps.Select(s => gate is not null && s.Role == gate.Value
                    ? s with { OperatorDecision = ConductorMessages.Text("probe.campaign.operator.decision#step", ("reason", reason)) }
                    : s).ToList(),
                UpdatedAt = now,
            };
        var continued = store.TryTransition(continuing, CampaignStatus.AwaitingOperator);
        if (!continued)
        {
            return GateClosedMeanwhile(id);
        }

        // The runner is advanced only after this call's own transition succeeded.
        runner.Advance(id);
        return store.Get(id)!;
    }

    /// <summary>
    /// Checks run in order: existence, AwaitingPublish status, evidence, scope, derivation. Nothing
    /// is written before derivation starts.
    /// </summary>
    public async Task<ProbeOutcome<CampaignPublication>> Publish(string id, PublishBody body, CancellationToken ct = default)
    {
        var campaign = store.Get(id);
        if (campaign is null)
        {
            return ProbeErrors.CampaignNotFound(id);
        }

        if (campaign.Status != CampaignStatus.AwaitingPublish)
        {
            return ProbeErrors.GateClosed(
                CampaignStatusSlugs.ToSlug(campaign.Status),
                ConductorMessages.Text("probe.campaign.gate.closed#part.publish"));
        }

        var evidenceRejection = await CheckEvidenceAsync(body, ct);
        if (evidenceRejection is not null)
        {
            return evidenceRejection;
        }

        // Each group pairs an axis with the run ids that can be derived for it.
        var groups = CampaignPublishScope.DerivableGroups(campaign);
        var scopeRejection = RejectScope(groups);
        if (scopeRejection is not null)
        {
            return scopeRejection;
        }

        // This list is filled by DeriveGroups, so partial results reach both the stop reason and
        // the final approval.
        var published = new List<AxisPublishResult>();
        var deriveRejection = DeriveGroups(campaign, groups, body, published);
        if (deriveRejection is not null)
        {
            return deriveRejection;
        }

        return MarkPublished(id, campaign, body, published);
    }

    /// <summary>
    /// Karar, durum geçişini başka bir hatta kaptırdığında kampanyanın o
    /// anki durumunu bildiren kapı-kapalı reddi.
    /// </summary>
    private ProbeRejection GateClosedMeanwhile(string id)
    {
        // The campaign is reread to report the status that the competing write left; a missing
        // record is shown with its own "none" text.
        var now = store.Get(id);
        var status = now is null
            ? ConductorMessages.Text("probe.campaign.gate.closed#part.status.none")
            : CampaignStatusSlugs.ToSlug(now.Status);
        return ProbeErrors.GateClosed(status, ConductorMessages.Text("probe.campaign.gate.closed#part.decided"));
    }

    internal static ProbeRejection? RejectArms(List<string> arms, CreateCampaignBody body, CampaignSetup setupProbe)
    {
        // Only non-retired arms are offered back to the caller in the retired and unknown-arm
        // rejections.
        var currentArms = CampaignArms.All.Where(a => !CampaignArms.IsRetired(a)).ToList();
        // A retired arm never joins a NEW campaign; its documented route is
        // the arm that swallowed it, so the conflict names the arm and the
        // route instead of falling through to a generic unknown-arm report
        // that would imply the tag never existed.
        var retired = arms.FirstOrDefault(CampaignArms.IsRetired);
        if (retired is not null)
        {
            return ProbeRejection.Invalid(
                "probe.arm.retired",
                ConductorMessages.Text("probe.arm.retired", ("arm", retired)),
                new { arm = retired, currentArms });
        }

        // An arm counts as unknown when it maps to no roles.
        var unknownArm = arms.FirstOrDefault(a => CampaignArms.RolesOf(a).Count == 0);
        if (unknownArm is not null)
        {
            return ProbeErrors.ArmUnknown(unknownArm, currentArms);
        }

        // In canary-only mode, every arm must have a canary.
        if (body.CanaryOnly)
        {
            var missing = arms.FirstOrDefault(a => CampaignArms.CanaryOf(a) is null);
            if (missing is not null)
            {
                return ProbeRejection.Invalid(
                    "probe.campaign.canary.missing",
                    ConductorMessages.Text("probe.campaign.canary.missing", ("arm", missing)),
                    null);
            }
        }

        // Kapılı bir arm'ın tohum demeti baştan verilmek zorunda — kapı
        // aktığında değil.
        var gateCaseless = arms.FirstOrDefault(a => CampaignArms.CanaryOf(a) is not null && setupProbe.CanaryCasesOf(a) is not { Count: > 0 });
        // Example: an arm with a canary and no canary cases, or an empty list, is rejected here.
        if (gateCaseless is not null)
        {
            return ProbeRejection.Invalid(
                "probe.campaign.canary.cases.required",
                ConductorMessages.Text("probe.campaign.canary.cases.required", ("arm", gateCaseless)),
                new { arm = gateCaseless });
        }

        return null;
    }

    /// <summary>
    /// For each arm, the envelope profile for the trimmed model and that arm is combined with the
    /// arm's setup budget by the resolver. The arm's canary cases are carried over unchanged. Keys
    /// compare case-insensitively, matching the fixture map.
    /// </summary>
    private Dictionary<string, CampaignArmBudget> ResolveBudgets(List<string> arms, CreateCampaignBody body, CampaignSetup setupProbe)
    {
        return arms.ToDictionary(
            a => a,
            a =>
            {
                var budget = setupProbe.BudgetOf(a);
                var resolved = EnvelopeProfileResolver.Resolve(
                    envelopes.Get(body.Model.Trim(), a),
                    budget.ContextLength,
                    budget.DeclaredContext,
                    budget.MaxOutput);
                return new CampaignArmBudget
                {
                    ContextLength = resolved.ContextLength,
                    DeclaredContext = resolved.DeclaredContext,
                    MaxOutput = resolved.MaxOutput,
                    CanaryCases = setupProbe.CanaryCasesOf(a),
                };
            },
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// JSON'a yazılanla satırdaki alanlar AYNI KAYNAKTAN — aynı gövdeden
    /// okunur.
    /// </summary>
    private static ProbeCampaignRecord BuildCampaign(
        CreateCampaignBody body,
        List<string> arms,
        Dictionary<string, CampaignArmBudget> budgets,
        Dictionary<string, string> fixtureVersions,
        string criterionVersion)
    {
        // One timestamp feeds both CreatedAt and UpdatedAt, so a new record has them equal.
        var now = DateTimeOffset.UtcNow;
        return new ProbeCampaignRecord(
            Id: Guid.NewGuid().ToString("n"),
            ModelKey: body.Model.Trim(),
            CriterionVersion: criterionVersion,
            SamplingDeclared: string.IsNullOrWhiteSpace(body.Sampling) ? null : body.Sampling.Trim(),
            SetupJson: JsonSerializer.Serialize(
                new CampaignSetup
                {
                    FixtureVersions = fixtureVersions.Count > 0 ? fixtureVersions : null,
                    BaseUrl = string.IsNullOrWhiteSpace(body.BaseUrl) ? null : body.BaseUrl.Trim(),
                    ContextLength = body.ContextLength,
                    DeclaredContext = body.DeclaredContext,
                    MaxOutput = body.MaxOutput,
                    CanaryCases = body.CanaryCases,
                    Arms = arms,
                    Budgets = budgets,
                    CanaryOnly = body.CanaryOnly,
                }, Json),
            Status: CampaignStatus.Running,
            Steps: Array.Empty<CampaignStep>(),
            StatusReason: null,
            CreatedAt: now,
            UpdatedAt: now);
    }

    private async Task<ProbeRejection?> CheckEvidenceAsync(PublishBody body, CancellationToken ct)
    {
        // A volatile reference is rejected before the verifier is called.
        if (EvidenceRefPolicy.IsVolatile(body.EvidenceRef))
        {
            return ProbeErrors.EvidenceRefRequired(
                body.EvidenceRef,
                ConductorMessages.Text("probe.evidence.ref.required#campaign", ("expectation", ProbeErrors.EvidenceExpectation)));
        }

        // Yok becomes an Invalid rejection and Dogrulanamadi becomes an Unavailable one; any other
        // state lets publication proceed.
        var check = await evidence.CheckAsync(body.EvidenceRef, ct);
        if (check.State == EvidenceRefState.Yok)
        {
            return ProbeRejection.Invalid("probe.evidence.ref.not.found", check.Detail ?? ConductorMessages.Text("probe.evidence.ref.not.found#none"), new { evidenceRef = body.EvidenceRef });
        }

        if (check.State == EvidenceRefState.Dogrulanamadi)
        {
            return ProbeRejection.Unavailable("probe.evidence.ref.unverified", check.Detail ?? ConductorMessages.Text("probe.evidence.ref.unverified#none"), new { evidenceRef = body.EvidenceRef });
        }

        return null;
    }

    private static ProbeRejection? RejectScope(IReadOnlyList<AxisRunGroup> groups)
    {
        // No derivable groups means nothing to publish, which is rejected.
        if (groups.Count == 0)
        {
            return ProbeRejection.Invalid("probe.campaign.publish.empty", ConductorMessages.Text("probe.campaign.publish.empty"), null);
        }

        // Derivation needs at least two runs per axis; the first group with fewer is named along
        // with its count, so a group with one run id reports 1.
        var singles = groups.FirstOrDefault(g => g.RunIds.Count < 2);
        return singles is null ? null : ProbeErrors.TwoSetsRequired(singles.Axis, singles.RunIds.Count);
    }

    private ProbeRejection? DeriveGroups(
        ProbeCampaignRecord campaign,
        IReadOnlyList<AxisRunGroup> groups,
        PublishBody body,
        List<AxisPublishResult> published)
    {
        // Groups are derived in order, and the first rejection stops the loop. Groups already
        // derived stay derived, and the list holds them.
        foreach (var group in groups)
        {
            var outcome = derive.Derive(new DeriveRegisterBody(group.RunIds, group.Axis, body.EvidenceRef));
            if (outcome.Rejection is { } rejection)
            {
                // Reddedilince durduğu eksen ve o ana dek yayımlananlar
                // kampanyanın sebebine işlenir.
                store.Upsert(campaign.WithReason(PublishStopped(group.Axis, published)) with
                {
                    UpdatedAt = DateTimeOffset.UtcNow,
                });
                return rejection;
            }

            published.Add(new AxisPublishResult(group.Axis, outcome.Value!));
        }

        return null;
    }

    private CampaignPublication MarkPublished(string id, ProbeCampaignRecord campaign, PublishBody body, List<AxisPublishResult> published)
    {
        // The optional note about groups that could not be published is appended to the approval
        // reason.
        var outOfScope = CampaignPublishScope.UnpublishedNote(campaign);
        // Status becomes Published only here, after every group derived without rejection.
        store.Upsert(campaign.WithReason(PublishApproved(published, body.EvidenceRef, outOfScope)) with
        {
            Status = CampaignStatus.Published,
            UpdatedAt = DateTimeOffset.UtcNow,
        });
        // The stored record is reread so the publication reflects what was persisted.
        return new CampaignPublication(store.Get(id)!, published);
    }

    /// <summary>
    /// Yayımlamanın durmasının sebebi — durduğu eksen ve o ana dek
    /// yayımlanan eksenlerin sayıları: yarı yayımda tablonun gerçeği (bir
    /// eksen kayıtlı, öteki değil).
    /// </summary>
    internal static CampaignReason PublishStopped(string axis, IReadOnlyList<AxisPublishResult> published)
    {
        // Each part carries the axis and its imported count. Example: axis A imported 12 and B
        // then failed, so the partial text lists A's part and names B as the stopping axis.
        var parts = published.Select(p => CampaignReasonCodes.Group(
            "published",
            p.Axis,
            p.Report.Imported,
            ConductorMessages.Text("probe.campaign.publish.stopped#part.axis", ("axis", p.Axis), ("count", p.Report.Imported)))).ToList();
        // With nothing yet published, the reason is the "none" variant and carries no parts.
        if (published.Count == 0)
        {
            return CampaignReason.Of(CodedText.Of(
                "probe.campaign.publish.stopped.none",
                ConductorMessages.Text("probe.campaign.publish.stopped#none", ("axis", axis)),
                ("axis", axis)));
        }

        return CampaignReason.Of(CodedText.Of(
            "probe.campaign.publish.stopped.partial",
            ConductorMessages.Text(
                "probe.campaign.publish.stopped#partial",
                ("axis", axis),
                ("published", string.Join(", ", parts.Select(w => w.Text)))),
            ("axis", axis)), parts);
    }

    internal static CampaignReason PublishApproved(
        IReadOnlyList<AxisPublishResult> published,
        string evidence,
        CodedText? outOfScope)
    {
        // One part per published axis with its imported count; the joined texts and the evidence
        // reference form the approval text.
        var per = published.Select(p => CampaignReasonCodes.Group(
            "published",
            p.Axis,
            p.Report.Imported,
            ConductorMessages.Text("probe.campaign.publish.approved#part.axis", ("axis", p.Axis), ("count", p.Report.Imported)))).ToList();
        var reason = CampaignReason.Of(CodedText.Of(
            "probe.campaign.publish.approved",
            ConductorMessages.Text(
                "probe.campaign.publish.approved",
                ("published", string.Join(", ", per.Select(w => w.Text))),
                ("evidence", evidence)),
            ("evidence", evidence)), per);

        // The out-of-scope note is added only when one exists; otherwise an empty set is passed.
        return reason.With(outOfScope is null ? [] : [outOfScope]);
    }
}
