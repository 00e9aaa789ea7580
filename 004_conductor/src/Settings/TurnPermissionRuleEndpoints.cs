using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Settings;

/// <summary>Request body for saving a permission rule; <c>Intent</c> and <c>Project</c> are
/// omittable (the add dialog's empty options send no key) and default to anywhere.
/// <c>Lane</c> and <c>Role</c> are the optional placement filters; omitted or blank
/// mean the rule matches any lane or role.</summary>
public sealed record TurnPermissionRuleBody(
    string? Rule,
    string? Intent,
    string? Project,
    string? Note,
    string? Lane = null,
    string? Role = null);

/// <summary>The configurable permission-rule endpoints: reads the effective permissions view,
/// saves and deletes `permission_rules` rows through the validating service, and surfaces the
/// permission-denial report.</summary>
public static class TurnPermissionEndpoints
{
    /// <summary>The permissions view: the merged mode and entries plus the configurable
    /// rules.</summary>
    public static IResult Get(TurnPermissionRuleService service)
    {
        var view = service.View();
        return Results.Ok(new
        {
            permissionMode = view.PermissionMode,
            allowed = view.Allowed.Select(EntryView),
            doAllowed = view.DoAllowed.Select(EntryView),
            disallowed = view.Disallowed.Select(EntryView),
            rules = view.Rules.Select(RuleView),
            intents = TurnPermissionRuleCheck.Intents,
        });
    }

    /// <summary>Save a new rule (post without id) or update one (put with id); an id the
    /// store does not own is a coded failure, never a silent create.</summary>
    public static IResult PostRule(TurnPermissionRuleBody body, TurnPermissionRuleService service)
        => Results.Ok(SavedView(service.Save(null, body.Rule, body.Intent, body.Project, body.Role,
            body.Lane, body.Note)));

    /// <summary>Update the rule at <paramref name="id"/>.</summary>
    public static IResult PutRule(int id, TurnPermissionRuleBody body, TurnPermissionRuleService service)
        => Results.Ok(SavedView(service.Save(id, body.Rule, body.Intent, body.Project, body.Role,
            body.Lane, body.Note)));

    /// <summary>Delete the rule at <paramref name="id"/>.</summary>
    public static IResult DeleteRule(int id, TurnPermissionRuleService service)
    {
        service.Delete(id);
        return Results.Ok(new { ok = true, id });
    }

    /// <summary>The permission-denial report from the newest settled turns.</summary>
    public static async Task<IResult> GetDenials(
        int? turns,
        TurnOrchestrator orchestrator,
        CancellationToken ct)
    {
        var report = await orchestrator.ReadPermissionDenialsAsync(turns, ct);
        return Results.Ok(report);
    }

    /// <summary>One effective-table entry's JSON shape.</summary>
    private static object EntryView(TurnPermissionEntry e) =>
        new { rule = e.Rule, source = e.Source };

    /// <summary>One configurable rule's JSON shape.</summary>
    private static object RuleView(TurnPermissionRule r) =>
        new { id = r.Id, rule = r.Rule, intent = r.Intent, project = r.Project,
            role = r.Role, lane = r.Lane, note = r.Note, updatedAt = r.UpdatedAt };

    /// <summary>A save outcome's JSON shape: the stored row plus non-blocking warnings,
    /// each warning as plain text beside its coded part.</summary>
    private static object SavedView(TurnPermissionRuleSaved saved) =>
        new { rule = RuleView(saved.Rule), warnings = saved.Warnings,
            warningsParts = saved.WarningTexts.Select(w => w.Part("warnings")) };
}
