/*
 * Serves three HTTP routes for a campaign named by the route id: create, read status, and post a
 * decision. Create checks the body in a fixed order, builds a trimmed CampaignConfig and validates
 * it through CampaignRunner. It then stores the campaign, queues the long loop on the background
 * host and replies Accepted. A decision loads the stored record and hands the choice to
 * CampaignRunner.ApplyDecision, whose onResume callback queues ResumeCampaignLoop on the same
 * background queue under the same id. Failures come back as coded JSON errors from ApiJson.
 */
using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Campaigns;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.State;
using PriroTec.ProbeSuite.Suite;
using PriroTec.ProbeSuite.Verdicts;
using Microsoft.AspNetCore.Mvc;
using Campaign = PriroTec.Conductor.Probes.ProbeCampaignRecord;
using CampaignState = PriroTec.Conductor.Probes.ProbeCampaignRecord;

namespace PriroTec.Conductor.Probes;

/// <summary>Warm-up campaign HTTP routes — owned by orchestration. Creation is ASYNC: it validates synchronously,
/// answers 202 Accepted at once naming a <c>Location</c>, and runs the campaign loop in the background
/// (campaigns run for hours and outlive any request). A false 404 beats a 500 for the blind Gemma.</summary>
[ApiController]
[Route("api/probes/campaigns/{id}")]
public sealed partial class CampaignsController(ProbeSuiteContext probes, HostingContext hosting) : ControllerBase
{
    [HttpPost]
    public async Task<IActionResult> Create([FromRoute] string id, [FromBody] CreateCampaignBody body)
    {
        // A null RepoRoot becomes empty, so an absent value and "   " both trim to length 0 and
        // return RepoRootMissing.
        string repoRoot = (body.RepoRoot ?? "").Trim();
        if (repoRoot.Length == 0)
            return ApiJson.Error(StatusCode.RepoRootMissing);
        string repoAbs;
        // ValidRepoRoot returns the absolute path that goes into the config; its SuiteException
        // message is returned under "detail".
        try { repoAbs = new SuiteRunner(probes.SuitePaths).ValidRepoRoot(repoRoot); }
        catch (SuiteException ex)
        { return ApiJson.Error(StatusCode.RepoRootInvalid, new() { { "detail", ex.Message } }); }
        // Sampling is only checked for blankness; it is stored trimmed and never parsed.
        if (string.IsNullOrWhiteSpace(body.Sampling))
            return ApiJson.Error(StatusCode.SamplingMissing);
        // A null list is treated as empty, so an omitted CanaryCases and [] give the same
        // CampaignNoCases error.
        var cases = body.CanaryCases ?? Array.Empty<string>();
        if (cases.Count == 0)
            return ApiJson.Error(StatusCode.CampaignNoCases);
        var arms = body.Arms ?? Array.Empty<string>();
        // An absent or empty Arms list skips the check, and the config then carries an empty list.
        if (arms.Count > 0)
        {
            // The first unknown arm ends the request; the error also lists every valid arm sorted,
            // e.g. arms ["a","zz"] against valid {b,a} reports "zz" and "a, b".
            var valid = CampaignArms.ValidArms().ToHashSet();
            foreach (string arm in arms)
                if (!valid.Contains(arm))
                    return ApiJson.Error(StatusCode.CampaignUnknownArm, new() { { "arm", arm }, { "validArms", string.Join(", ", valid.OrderBy(x => x)) } });
        }

        // Model defaults to "", and a blank BaseUrl falls back to the host's configured base URL;
        // two budget keys that differ only by surrounding spaces collide after trimming and make
        // ToDictionary throw.
        var config = new CampaignConfig(
            SuitePaths: probes.SuitePaths,
            Model: body.Model ?? "",
            BaseUrl: string.IsNullOrWhiteSpace(body.BaseUrl) ? hosting.LmStudioBaseUrl : body.BaseUrl.Trim(),
            ContextLength: body.ContextLength,
            DeclaredContext: body.DeclaredContext,
            MaxOutput: body.MaxOutput,
            Sampling: body.Sampling!.Trim(),
            RepoRoot: repoAbs,
            CanaryCases: cases.Select(s => s.Trim()).ToList(),
            Arms: arms.Select(s => s.Trim()).ToList(),
            Budgets: body.Budgets is null ? null : body.Budgets.ToDictionary(kv => kv.Key.Trim(), kv => kv.Value),
            CanaryOnly: body.CanaryOnly);

        // Validation runs before BeginCampaign, so a rejected config leaves nothing stored under
        // the id.
        try { new CampaignRunner(probes.Orchestration).Validate(config); }
        catch (SuiteException ex) { return ApiJson.FromSuiteException(ex); }

        Campaign campaign;
        // An id that already has a run returns RunExists instead of overwriting it.
        try { campaign = probes.Orchestration.Campaigns.BeginCampaign(id, config); }
        catch (RunAlreadyExistsException) { return ApiJson.Error(StatusCode.RunExists, new() { { "id", id } }); }

        // The task from Queue is discarded so the request returns at once; the delegate gets the
        // persist callback and a cancellation token.
        _ = hosting.Background.Queue(id, RunKind.Campaign, async (persist, ct) =>
        {
            // Task.Run runs the loop on the thread pool with the queue's token, so a token
            // cancelled before start skips the loop.
            CampaignState state = await Task.Run(() => new CampaignRunner(probes.Orchestration)
                .RunCampaignLoop(id, campaign, ct, persist), ct);
            // The loop's final state is persisted with no active slice once the loop returns.
            persist(state, ActiveRunSlice.None);
        });
        // The Location names the GET route of this controller.
        return ApiJson.Accepted($"/api/probes/campaigns/{id}", id, "campaign");
    }

    [HttpGet]
    public IActionResult StatusCampaign([FromRoute] string id)
    {
        // Null means no campaign is stored for the id.
        var c = probes.Orchestration.Campaigns.LoadCampaign(id);
        if (c is null) return ApiJson.Error(StatusCode.RunNotFound, new() { { "id", id } });
        return Ok(ProbeCampaignEndpoints.ToView(c));
    }

    [HttpPost("decision")]
    public async Task<IActionResult> Decide([FromRoute] string id, [FromBody] DecideBody body)
    {
        // An unknown id is rejected before the runner is built.
        var campaign = probes.Orchestration.Campaigns.LoadCampaign(id);
        if (campaign is null) return ApiJson.Error(StatusCode.RunNotFound, new() { { "id", id } });

        CampaignState? resumed;
        try
        {
            // Continue may be null and is passed through as is; the resume loop gets both the
            // stored campaign and the updated state, and unlike Create no final persist follows
            // it.
            resumed = new CampaignRunner(probes.Orchestration).ApplyDecision(id, campaign, body.Continue, body.Reason,
                onResume: (updated, resSnap) => hosting.Background.Queue(id, RunKind.Campaign,
                    (persist, ct) => Task.Run(() => new CampaignRunner(probes.Orchestration)
                        .ResumeCampaignLoop(id, campaign, updated, ct, persist), ct)));
        }
        catch (CasMismatchException) { return ApiJson.Error(StatusCode.DecisionStale, new() { { "id", id } }); }
        catch (SuiteException ex) { return ApiJson.FromSuiteException(ex); }

        // A non-null result means a resume was queued; otherwise the reply reports the status
        // loaded before the decision was applied.
        if (resumed is not null)
            return ApiJson.Accepted($"/api/probes/campaigns/{id}", id, "campaign");
        return Ok(new
        {
            id,
            resumed = false,
            status = campaign.Status,
            statusReason = campaign.StatusReason,
            statusReasonCode = campaign.StatusReasonCode,
            statusReasonParams = campaign.StatusReasonParams,
            statusReasonParts = campaign.StatusReasonParts,
        });
    }
}

/// <summary>Create-campaign body. Model, RepoRoot, Sampling, and CanaryCases are required; everything else defaults server-side.
/// Model is an allowed-model key;
/// Sampling is a verbatim declaration string (no field parsing — the Gemma may not know its sampling).</summary>
public sealed record CreateCampaignBody(string Model, string RepoRoot, string Sampling,
    IReadOnlyList<string> CanaryCases, string? BaseUrl = null,
    long? ContextLength = null, long? DeclaredContext = null, long? MaxOutput = null,
    IReadOnlyList<string>? Arms = null, IReadOnlyDictionary<string, CampaignArmBudget>? Budgets = null,
    bool CanaryOnly = false);

/// <summary>Decision body: Continue true proceeds, false aborts (or answers a pending infra failure).</summary>
public sealed record DecideBody(bool? Continue, string? Reason);

/// <summary>Campaign status view. Program is the recommended full order (warm-ups + measured) so a caller can see
/// where the campaign stands; client convenience, not resume authority.</summary>
public sealed record CampaignView(string Id, string ModelKey, string CriterionVersion, string SamplingDeclared,
    string Setup, string Status, string StatusReason, IReadOnlyList<CampaignStepView> Steps, IReadOnlyList<string> Program,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
    string? StatusReasonCode = null, IReadOnlyDictionary<string, object?>? StatusReasonParams = null,
    IReadOnlyList<PriroTec.Conductor.Errors.CodedPart>? StatusReasonParts = null,
    DiskSamplingSummary? DiskSampling = null);
