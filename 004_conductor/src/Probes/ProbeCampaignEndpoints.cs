/*
 * Exposes probe campaigns over HTTP by passing requests to a campaign service or store and
 * returning records as views. Create, decide and publish go through ProbeCampaignService, whose
 * results are mapped with Map and wrapped by ProbeHttp helpers. Reads and listings query
 * IProbeCampaignStore directly. Every handler shapes its output through ToView.
 */
using Microsoft.AspNetCore.Http;


namespace PriroTec.Conductor.Probes;

/// <summary>
/// Campaign surface: create, read (with the status reason), list, decide,
/// publish. Decisions and publication stay human acts.
/// </summary>
public static class ProbeCampaignEndpoints
{
    /// <summary>
    /// The Location path is built from the Id of the created campaign's view.
    /// </summary>
    public static IResult PostCreate(CreateCampaignBody body, ProbeCampaignService campaigns)
        => ProbeHttp.Accepted(campaigns.Create(body).Map(ToView),
            v => $"/probes/campaigns/{v.Id}");

    public static IResult GetCampaign(string id, IProbeCampaignStore store)
    {
        var campaign = store.Get(id);
        // A missing campaign is thrown as the exception built from ProbeErrors instead of being
        // returned as a result.
        return campaign is null
            ? throw ProbeErrors.CampaignNotFound(id).ToException()
            : Results.Ok(ToView(campaign));
    }

    public static IResult GetCampaigns(
        string? model, int? limit, int? offset, IProbeCampaignStore store,
        string? arm = null)
    {
        // Page size defaults to 20 and is clamped to 1..200, so limit=500 gives 200 and limit=0
        // gives 1; a negative offset becomes 0.
        var take = Math.Clamp(limit ?? 20, 1, 200);
        var skip = Math.Max(offset ?? 0, 0);
        var key = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        // Trimming and lowercasing first means " A " matches "a" in CampaignArms.All, but the
        // error still reports the arm as sent.
        var armKey = string.IsNullOrWhiteSpace(arm) ? null : arm.Trim().ToLowerInvariant();
        if (armKey is not null && !CampaignArms.All.Contains(armKey))
        {
            throw ProbeErrors.ArmUnknown(arm, CampaignArms.All).ToException();
        }

        if (armKey is not null)
        {
            var armRows = store.ListByArm(key, armKey, take, skip)
                .Select(ToView)
                .ToList();
            // The total comes from CountByArm, so it matches the same model and arm filter as the
            // rows.
            return Results.Ok(new CampaignListView(
                armRows, store.CountByArm(key, armKey), skip, take));
        }

        // Unset = most recent, all models.
        var rows = key is null
            ? store.ListRecent(take, skip)
            : store.ListByModel(key, take, skip);
        // With a null key, Count covers campaigns of all models, matching ListRecent.
        return Results.Ok(new CampaignListView(
            rows.Select(ToView).ToList(), store.Count(key), skip, take));
    }

    public static IResult PostDecide(string id, DecideBody body, ProbeCampaignService campaigns)
        => ProbeHttp.Ok(campaigns.Decide(id, body).Map(ToView));

    public static async Task<IResult> PostPublish(
        string id, PublishBody body, ProbeCampaignService campaigns,
        CancellationToken ct = default)
        => ProbeHttp.Ok((await campaigns.Publish(id, body, ct))
            .Map(p => new PublishResultView(ToView(p.Campaign), p.Axes)));

    /// <summary>
    /// Step roles and the planner's order are sent as strings, and the order is recomputed from the
    /// record each time a view is built.
    /// </summary>
    internal static CampaignView ToView(ProbeCampaignRecord c)
        => new(
            c.Id, c.ModelKey, c.CriterionVersion, c.SamplingDeclared,
            c.SetupJson,
            CampaignStatusSlugs.ToSlug(c.Status), c.StatusReason,
            c.Steps.Select(s => new CampaignStepView(
                    s.Role.ToString(), s.RunId, s.RunStatus, s.ResultClass,
                    s.DiskConfigHash, s.OperatorDecision, s.ContextLength))
                .ToList(),
            ProbeCampaignPlanner.Order(c).Select(r => r.ToString()).ToList(),
            c.CreatedAt, c.UpdatedAt,
            // The structured status reason beside the sentence, plus the
            // sampling observed on disk.
            c.StatusReasonCode, c.StatusReasonParams, c.StatusReasonParts,
            c.DiskSampling);
}
