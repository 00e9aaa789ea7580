using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Errors;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Endpoints that browse task-server state behind the Conductor listener: the task
/// list, a task's phases, and the projects visible to this client identity.
///
/// The third answers "which projects can this identity use" from the identity
/// service rather than from a list kept by each client.
/// </summary>
public static class TaskBrowseEndpoints
{
    public static async Task<IResult> GetTasks(
        string? status, string? project, string? app,
        int? limit, int? offset, string? sortBy, string? sortOrder, string? q,
        bool? openOnly, ITaskServerClient client, CancellationToken ct)
    {
        var page = await UpstreamOperation.RunAsync(
            "task.list.failed",
            () => client.ListTasksAsync(status, project, app, limit, offset, sortBy, sortOrder, q, openOnly ?? false, ct));
        return Results.Ok(page);
    }

    public static async Task<IResult> GetPhases(
        string task, ITaskServerClient client, CancellationToken ct)
    {
        var phases = await UpstreamOperation.RunAsync(
            "phase.list.failed",
            () => client.ListPhasesAsync(task.Trim(), ct));
        return Results.Ok(phases);
    }

    /// <summary>
    /// Projects this client can use, as reported by the identity service.
    ///
    /// Shapes the identity response for clients rather than passing it through:
    /// only the slug, the display name (falling back to the slug) and the task
    /// prefix are exposed, ordered by slug.
    /// </summary>
    public static async Task<IResult> GetProjects(
        IIdentityClient identity, CancellationToken ct)
    {
        var list = await UpstreamOperation.RunAsync(
            "project.list.failed",
            () => identity.ListAccessibleProjectsAsync(ct));

        var projects = list.Items
            .Select(p => new
            {
                slug = p.Slug,
                name = p.Name ?? p.Slug,
                taskPrefix = p.TaskPrefix
            })
            .OrderBy(p => p.slug, StringComparer.Ordinal);

        return Results.Ok(new { projects });
    }
}
