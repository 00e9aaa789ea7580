using System.Runtime.CompilerServices;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The <c>/probes/runs*</c> and <c>/probes/register*</c> surface. Run reads
/// go through the store, not the job registry — a run's truth is its
/// persisted row; only the progress stream reads the registry.
/// </summary>
public static class ProbeRunEndpoints
{
    /// <summary><c>GET /probes/runs/{id}</c> — the view.</summary>
    public static IResult GetRun(string id, IProbeRunStore store)
    {
        var run = store.Get(id);
        return run is null
            ? throw ProbeErrors.RunNotFound(id).ToException()
            : Results.Ok(ToView(run));
    }

    /// <summary>
    /// <c>GET /probes/runs/{id}/stream</c> — the SSE progress stream of the
    /// run's registry job. A run without a registry job is not streaming (404).
    /// </summary>
    public static async Task GetStream(
        string id, ProbeJobRegistry jobs, HttpContext ctx, CancellationToken ct)
    {
        var job = jobs.Get(id)
            ?? throw ProbeRejection.NotFound(
                "probe.run.not.streaming",
                ConductorMessages.Text("probe.run.not.streaming", ("id", id)),
                new { id }).ToException();

        ctx.Response.Headers.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        ctx.Response.Headers.Connection = "keep-alive";

        await foreach (var ev in job.WatchAsync(ct))
        {
            await ctx.Response.WriteAsync(ProbeSse.Frame(ev), ct);
            await ctx.Response.Body.FlushAsync(ct);
        }
    }

    /// <summary>
    /// <c>GET /probes/runs?model=..&amp;limit=..&amp;offset=..</c> — one page
    /// of recent runs (default 20, max 200), plus the matching-row
    /// <c>Total</c>.
    /// Optional <c>kind</c> selects the dispatch kind; omitting it returns
    /// the default view.
    /// Optional <c>arm</c> narrows by candidate arm via
    /// <c><see cref="CampaignArms"/></c>, delegating to
    /// <see cref="IProbeRunStore.ListByArmAxes"/>. Unknown values 400.
    /// </summary>
    public static IResult GetRuns(
        string? model, int? limit, int? offset, IProbeRunStore store,
        string? kind = null, string? arm = null)
    {
        var size = Math.Clamp(limit ?? 20, 1, 200);
        var skip = Math.Max(offset ?? 0, 0);
        var key = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        var kindKey = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim();
        if (kindKey is not null && !ProbeRunKinds.IsKnown(kindKey))
            throw ProbeErrors.KindInvalid(kind, ProbeRunKinds.All).ToException();
        var armKey = string.IsNullOrWhiteSpace(arm) ? null : arm.Trim().ToLowerInvariant();
        if (armKey is not null && !CampaignArms.All.Contains(armKey))
            throw ProbeErrors.ArmUnknown(arm, CampaignArms.All).ToException();
        if (armKey is not null)
        {
            var axes = CampaignArms.AxesOfArm(armKey);
            return Results.Ok(new ProbeRunListView(
                store.ListByArmAxes(key, axes, size, skip).Select(ToView).ToList(),
                store.CountByArmAxes(key, axes), skip, size));
        }
        var records = key is null
            ? store.ListRecent(size, skip, kindKey)
            : store.ListByModel(key, size, skip, kindKey);
        return Results.Ok(new ProbeRunListView(
            records.Select(ToView).ToList(),
            store.Count(key, kindKey), skip, size));
    }

    /// <summary>
    /// <c>POST /probes/runs</c> — create a run, 202 with the accepted run view.
    /// Rejections flow through <see cref="ProbeRunService.Create"/> with
    /// their reasons and stable codes intact.
    /// </summary>
    public static IResult PostCreate(CreateProbeRunBody body, ProbeRunService runs)
    {
        var outcome = runs.Create(body);
        return ProbeHttp.Accepted(outcome.Map(ToView), v => $"/probes/runs/{v.Id}");
    }

    /// <summary>
    /// <c>POST /probes/runs/{id}/archive-cell</c> — upsert one routing-matrix
    /// cell into the derived register.
    /// </summary>
    public static IResult PostArchiveCell(ArchiveCellBody body, ProbeRegisterService register) =>
        ProbeHttp.Ok(register.ArchiveCell(body));

    /// <summary>
    /// <c>GET /probes/register</c> — archived cells, optionally filtered by
    /// <c>model</c>. Ordering is the store's.
    /// </summary>
    public static IResult GetRegister(string? model, IProbeRegisterStore store)
    {
        var cells = string.IsNullOrWhiteSpace(model)
            ? store.ListAll()
            : store.ByModel(model.Trim());
        return Results.Ok(new ProbeRegisterView(cells.Select(ToCellView).ToList()));
    }

    /// <summary>
    /// <c>GET /probes/roles[?model=..]</c> — the role gate: derived pin
    /// verdicts per model from its register cells, plus each model's path
    /// gate verdict.
    /// </summary>
    public static IResult GetRoles(string? model, IProbeRegisterStore store)
    {
        var cells = string.IsNullOrWhiteSpace(model)
            ? store.ListAll()
            : store.ByModel(model.Trim());
        var models = cells.GroupBy(c => c.ModelKey, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.ToList()).ToList();
        var verdicts = models.SelectMany(RolePinDeriver.Derive).Select(v => new RoleVerdictView(
            v.ModelKey, v.Role, v.CapabilityClass, v.PathClass, v.Pinned,
            v.Topology, v.Reasoning, v.CapabilityReason, v.PathReason,
            v.Text, v.Capability.Code, v.Capability.Params, v.Path.Code, v.Path.Params,
            v.PathParts)).ToList();
        var pathGate = models.Select(m => (ModelKey: m[0].ModelKey, Gate: RolePinDeriver.DerivePathGate(m)))
            .Select(x => new PathGateView(x.ModelKey, x.Gate.Class, x.Gate.Topology, x.Gate.Reasoning,
                x.Gate.Reason, x.Gate.CellCount, x.Gate.UnpublishedCount,
                x.Gate.Coded.Code, x.Gate.Coded.Params, x.Gate.Parts))
            .ToList();
        return Results.Ok(new RoleVerdictListView(verdicts, pathGate));
    }

    /// <summary>
    /// <c>POST /probes/register/backfill</c> — legacy-ledger migration
    /// endpoint. The raw YAML body is handed to the register service, which
    /// reports imported, skipped and refused rows.
    /// </summary>
    public static async Task<IResult> PostRegisterBackfill(
        HttpRequest request, ProbeRegisterService register)
    {
        string yaml;
        using (var reader = new StreamReader(request.Body))
            yaml = await reader.ReadToEndAsync(request.HttpContext.RequestAborted);
        return ProbeHttp.Ok(register.Backfill(yaml));
    }

    /// <summary>The wire slug of a plan type.</summary>
    private static string PlanSlug(ProbePlanType plan) => plan switch
    {
        ProbePlanType.NewCandidate => "new_candidate",
        ProbePlanType.EnvVerify => "env_verify",
        ProbePlanType.Screen => "screen",
        _ => "custom_axes",
    };

    internal static ProbeRunView ToView(ProbeRunRecord r) => new(
        r.Id,
        r.ModelKey,
        r.Status.ToString().ToLowerInvariant(),
        PlanSlug(r.PlanType),
        r.Axes,
        r.RepoRoot,
        r.BaseUrl,
        r.OutcomeSummaryJson,
        r.InputProvenanceJson,
        r.EffectiveLoadConfigJson,
        r.DiskLoadConfigJson,
        r.AxisResultsJson,
        r.WarningsJson,
        r.EvidencePathsJson,
        r.Error,
        r.CreatedAt,
        r.UpdatedAt,
        r.CompletedAt,
        r.Reasoning,
        r.ContextLength,
        r.DeclaredContextTokens,
        r.MaxOutputTokens,
        r.SamplingDeclared,
        r.Cases,
        r.Kind,
        r.SearchTop,
        r.ErrorCode,
        r.ErrorParams,
        r.WarningParts,
        r.DispatchTopology,
        r.Repeats,
        r.RequestTimeoutSeconds,
        r.FixtureVersionId);

    private static ProbeRegisterCellView ToCellView(ProbeRegisterCell c) => new(
        c.ModelKey, c.Axis, c.Topology, c.Reasoning, c.ResultClass,
        c.ScoreText, c.EvidenceRef,
        EvidenceRefPolicy.ScopeOf(c.EvidenceRef),
        c.KorNoktaKatkisi, c.Source, c.DiskConfigHash, c.UpdatedAt,
        c.SetCount, c.SourceRunSets, RolePinDeriver.Published(c),
        c.Detail)
        {
            ScoreCode = c.Score?.Code,
            ScoreParams = c.Score?.Params,
            ScoreParts = c.ScoreParts,
            DetailCode = c.DetailCoded?.Code,
            DetailParams = c.DetailCoded?.Params,
            DetailParts = c.DetailParts,
        };
}
