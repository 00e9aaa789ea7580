/*
 * HTTP handlers for execution profiles: the profile catalog and default, the routing rules, the
 * per-phase overrides, and a resolution preview. Each handler takes the ExecutionProfileService or
 * resolver it needs as a parameter and holds no state of its own. Writes return the stored result
 * through Results.Ok, and deletes return 204 No Content. PutProfile checks the body before
 * anything is stored. PostPreview builds a turn context from a task looked up on the task server
 * and asks the resolver what it would pick.
 */
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Profiles;

using PriroTec.Conductor.Dispatch.Clients;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Yürütme profili uç noktaları: profil kataloğu ve varsayılanı, kural ve override kütükleri,
/// önizleme.
/// </summary>
public static class ExecutionProfileEndpoints
{
    public static IResult GetProfiles(ExecutionProfileService service) =>
        Results.Ok(new ExecutionProfileListView(service.ListProfiles(), service.GetDefault(), service.GetVocabulary()));

    /// <summary>
    /// A rejected body throws before UpsertProfile runs, so a bad request leaves the stored profile
    /// unchanged.
    /// </summary>
    public static IResult PutProfile(string name, ExecutionProfileBody body, ExecutionProfileService service)
    {
        // eski gövde şekli sessizce yok sayılmak yerine reddedilir
        var legacy = body.LegacyFields();
        // The property pattern treats both a null list and an empty list as "no legacy fields", so
        // only a non-empty list is rejected.
        if (legacy is { Count: > 0 })
            throw ConductorException.Rejected(
                "profile.body.legacy.shape",
                ConductorMessages.Text("profile.body.legacy.shape",
                    ("fields", string.Join(", ", legacy)),
                    ("shape", "{\"primary\": {catalog, modelId, effort?, surfaces?}, \"fallback\": {...}?}")));
        // Primary is checked before fallback, so the error names the first slot that still uses
        // the old surface shape. An absent slot is skipped because a null spec makes the
        // comparison false.
        foreach (var (slot, spec) in new (string, ModelSpecBody?)[] {("primary", body.Primary), ("fallback", body.Fallback)})
            if (spec?.HasLegacySurface == true)
                throw ConductorException.Rejected(
                    "profile.surface.legacy.shape",
                    ConductorMessages.Text("profile.surface.legacy.shape", ("slot", slot), ("mcp", "mcp"), ("sandbox", "sandbox")));
        // The fallback slot is passed even when it is null.
        return Results.Ok(ExecutionProfileWriteView.Of(service.UpsertProfile(name, body.Primary, body.Fallback)));
    }

    public static IResult DeleteProfile(string name, ExecutionProfileService service)
    {
        service.DeleteProfile(name);
        return Results.NoContent();
    }

    public static IResult GetRules(ExecutionProfileService service) =>
        Results.Ok(new ExecutionProfileRuleListView([.. service.ListRules().Select(ToView)]));

    /// <summary>
    /// PostRule and PutRule share SaveRule and differ only in the id: null here, and the route id
    /// in PutRule.
    /// </summary>
    public static IResult PostRule(ExecutionProfileRuleBody body, ExecutionProfileService service) =>
        Results.Ok(ToView(service.SaveRule(null, body.Order, body.Intent, body.WorkType, body.Scope, body.Stack, body.Profile)));

    public static IResult PutRule(int id, ExecutionProfileRuleBody body, ExecutionProfileService service) =>
        Results.Ok(ToView(service.SaveRule(id, body.Order, body.Intent, body.WorkType, body.Scope, body.Stack, body.Profile)));

    public static IResult DeleteRule(int id, ExecutionProfileService service)
    {
        service.DeleteRule(id);
        return Results.NoContent();
    }

    public static IResult GetOverrides(ExecutionProfileService service) =>
        Results.Ok(new PhaseProfileOverrideListView(service.ListOverrides()));

    /// <summary>
    /// Unlike the other writes, the service result is returned as-is, without a view wrapper.
    /// </summary>
    public static IResult PutOverride(PhaseProfileOverrideBody body, ExecutionProfileService service) =>
        Results.Ok(service.SetOverride(body.Project, body.TaskNumber, body.PhaseNumber, body.Profile));

    /// <summary>
    /// An override is addressed by the project, task number and phase number together.
    /// </summary>
    public static IResult DeleteOverride(string project, int taskNumber, int phaseNumber, ExecutionProfileService service)
    {
        service.DeleteOverride(project, taskNumber, phaseNumber);
        return Results.NoContent();
    }

    public static IResult PutDefault(ExecutionProfileDefaultBody body, ExecutionProfileService service) =>
        Results.Ok(new ExecutionProfileDefaultView(service.SetDefault(body.Profile)));

    public static IResult DeleteDefault(ExecutionProfileService service)
    {
        service.DeleteDefault();
        return Results.NoContent();
    }

    /// <summary>
    /// Intent and lane are validated before the task-server call, so malformed input fails without
    /// a remote request.
    /// </summary>
    public static async Task<IResult> PostPreview(ExecutionProfilePreviewBody body, ITaskServerClient taskServer,
        ExecutionProfileResolver resolver, CancellationToken ct)
    {
        var intent = TurnIntent.Parse(body.Intent);
        // A null or whitespace-only lane becomes "", which triggers LaneRequired.
        var lane = (body.Lane ?? "").Trim();
        if (lane.Length == 0)
            throw TurnErrors.LaneRequired();
        // The second value of the resolved tuple is discarded. Project, work type, scope, stack,
        // status and role come from the fetched task detail, while the phase number is taken from
        // the body.
        var (taskNumber, _, detail) = await TaskRefInput.ResolveTaskRefAsync(taskServer, body.TaskRef, body.PhaseNumber, ct);
        var context = new TurnProfileContext(detail.TaskContext.Project, taskNumber, body.PhaseNumber, intent, lane,
            detail.WorkType, detail.Scope, detail.Stack, detail.Status, detail.Role);
        var preview = await resolver.PreviewAsync(context, ct);
        return Results.Ok(new ExecutionProfilePreviewView(context, preview));
    }

    /// <summary>
    /// The rule matchers are serialized to their string form so the view carries plain values.
    /// </summary>
    private static ExecutionProfileRuleView ToView(ExecutionProfileRule r) =>
        new(r.Id, r.Order, r.Intent.Serialize(), r.WorkType.Serialize(), r.Scope.Serialize(), r.Stack.Serialize(),
            r.Profile, r.Specificity, r.UpdatedAt);
}
