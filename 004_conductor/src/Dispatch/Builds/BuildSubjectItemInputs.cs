using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>The two catalog reads a subject-item <c>BuildReviewRun</c> replays dead — fresh scopes off
/// the root provider, like <see cref="BuildScopeProbe"/>'s (a parsed <c>run-build</c> has no HTTP scope).</summary>
public sealed class BuildSubjectItemInputs(IServiceScopeFactory scopes) : IBuildSubjectItemInputs
{
    public async Task<(IReadOnlyList<SubjectItem>? Items, string? Failure)> ReadItemsAsync(CancellationToken ct)
    {
        SubjectItemListResult? listing;
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            listing = await scope.ServiceProvider.GetRequiredService<ICatalogClient>().ListSubjectItemsAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (null, ConductorMessages.Text("build.subject.catalog.unread", ("failure", ex.Message)));
        }
        return SubjectItem.Parse(listing);
    }

    public async Task<(IReadOnlyList<string>? Labels, string? Failure)> ReadPhaseLabelsAsync(BuildRequest request, CancellationToken ct)
    {
        PhaseDetail detail;
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            // A body-identified build's task and a DB-identified build's task are the same row;
            // the client picks the URL, so the chain only chooses which identity to hand it.
            var client = scope.ServiceProvider.GetRequiredService<ITaskServerClient>();
            string? task = request.TaskRef;
            detail = task is { Length: > 0 }
                ? await client.GetPhaseAsync(task, request.PhaseNumber, ct)
                : await client.GetPhaseAsync(request.TaskNumber, request.PhaseNumber, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (null, ConductorMessages.Text("build.subject.phase.unread", ("failure", ex.Message)));
        }
        return detail.Checklist is { } checklist
            ? ([.. checklist.Select(i => i.Label)], null)
            : (null, ConductorMessages.Text("build.subject.phase.no.checklist"));
    }
}
