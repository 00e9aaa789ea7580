namespace PriroTec.Conductor.Dispatch.Turns;

using System.Text.Json;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns.Background;
using PriroTec.Conductor.Dispatch.Comments;
using PriroTec.Conductor.Dispatch.Worktrees;
using PriroTec.Conductor.Output;
using PriroTec.Conductor.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

/// <summary>
/// <c>/turns</c> route handlers. Same seam rule as every other feature: the
/// HTTP coordinate names a task, a phase, a project, an account — and the
/// orchestrator turns those into a lease, settings.local.json, a tmux window.
/// No route here takes a session id, a worktree path, or a PID.
/// </summary>
public static class TurnEndpoints
{
    public static async Task<IResult> GetTurns(
        string? lane, bool? all, string? coordinator, TurnOrchestrator orchestrator,
        TurnUsageReporter usageReporter, CancellationToken ct, bool? usage = null,
        int? cooledHours = null, bool? cooledAll = null, string? filter = null,
        int? groupLimit = null, int? groupOffset = null,
        int? cardLimit = null, string? group = null, int? cardOffset = null)
    {
        TurnRosterReport report = await orchestrator.ListTurnsAsync(
            lane, all == true, coordinator, ct,
            new TurnRosterQuery(cooledHours, cooledAll, filter,
                groupLimit, groupOffset, cardLimit, group, cardOffset));

        if (usage != true)
        {
            return Results.Ok(report);
        }

        return Results.Ok(await usageReporter.WithUsageAsync(report, ct));
    }

    public static async Task<IResult> GetTurn(string id, TurnOrchestrator orchestrator, CancellationToken ct)
        => Results.Ok(await orchestrator.GetTurnAsync(id, ct));

    // Klasör doğum üç şeritli. Yazar-dışı okuyucu (eon): yalnız
    // türemiş ölçümler, ham iç defter yok, yetki hattı yok.
    public static IResult GetBirth(string id, TurnOrchestrator orchestrator)
        => Results.Ok(orchestrator.ReadTurnBirth(id));

    public static async Task<IResult> PostDispatch(
        DispatchTurnBody body, TurnOrchestrator orchestrator, ITaskServerClient taskServer, CancellationToken ct)
    {
        const string tool = "dispatch_turn";
        TurnRetiredArguments.Reject(tool, body.UnknownFields?.Keys ?? Enumerable.Empty<string>());
        ResolvedTaskAddress address = await TaskRefInput.ResolveTaskRefAsync(taskServer, body.TaskRef, body.PhaseNumber, ct);
        DispatchTurnReport report = await orchestrator.DispatchTurnAsync(body.ToRequest(address.TaskNumber), ct);
        return Results.Ok(report);
    }

    // Faz-alan seçimini bilinçli silme — panel ölçüm yüzeyi. Silme
    // yalnız orchestratör hattında; dağıtıcının aracı silmez
    // (turn-phase-area.md § Yaşam döngüsü).
    public static IResult DeletePhaseAreaChoice(string project, int taskNumber, int phaseNumber, TurnOrchestrator orchestrator)
        => Results.Ok(orchestrator.RemovePhaseAreaChoice(project, taskNumber, phaseNumber, "panel"));

    public static async Task<IResult> PostIssueDispatch(
        DispatchIssueTurnRequest body, TurnOrchestrator orchestrator, CancellationToken ct)
    {
        const string tool = "dispatch_issue_turn";
        TurnRetiredArguments.Reject(tool, body.UnknownFields?.Keys ?? Enumerable.Empty<string>());
        DispatchIssueTurnReport report = await orchestrator.DispatchIssueTurnAsync(body, ct);
        return Results.Ok(report);
    }

    // Accept = the flat test PASS closing its phase loop. It advances a task
    // phase, so it routes to the orchestrator, never the worker inbox
    // (turn-runtime.md § Departman seat'leri). The seam still holds:
    // the headlines name a task and a phase, never a worktree path.
    public static async Task<IResult> PostAccept(
        TurnPhaseAddressBody body, TurnAcceptService accept, ITaskServerClient taskServer, CancellationToken ct)
    {
        ResolvedTaskAddress address = await TaskRefInput.ResolveTaskRefAsync(taskServer, body.TaskRef, body.PhaseNumber, ct);
        AcceptTurnReport report = await accept.AcceptTurnAsync(new AcceptTurnRequest(address.TaskNumber, body.PhaseNumber), ct);
        return Results.Ok(report);
    }

    public static async Task<IResult> PostAcceptGateRerun(
        TurnPhaseAddressBody body, TurnAcceptGate gate, ITaskServerClient taskServer, CancellationToken ct)
    {
        ResolvedTaskAddress address = await TaskRefInput.ResolveTaskRefAsync(taskServer, body.TaskRef, body.PhaseNumber, ct);
        AcceptGateRerunReport report = await gate.RerunAcceptGateAsync(new RerunAcceptGateRequest(address.TaskNumber, body.PhaseNumber), ct);
        return Results.Ok(report);
    }

    public static async Task<IResult> PostClose(
        string id, bool? force, TurnOrchestrator orchestrator, CancellationToken ct)
        => Results.Ok(await orchestrator.CloseTurnAsync(id, force == true, ct));

    // Olay okuması ayrı route: panel akışı kullanıcı istediğinde çeker;
    // tuval isteği yalnız status + son etkinlik.
    public static async Task<IResult> GetEvents(
        string id, string? kinds, int? cursor, int? limit, TurnOrchestrator orchestrator, CancellationToken ct)
        => Results.Ok(await orchestrator.ReadTurnEventsAsync(
            id, kinds is null ? null : new[] { kinds }, cursor, limit, ct));

    /// <summary>Usage kayıtsız tamamlanmış turları backfill et (bütçe/oran izleme).</summary>
    public static async Task<IResult> PostUsageBackfill(
        TurnUsageReporter usage, CancellationToken ct)
        => Results.Ok(await usage.BackfillUsageAsync(ct));

    public static IResult GetSummaryOutbox(TurnSummarySender sender)
        => Results.Ok(sender.Outbox.Status());

    public static async Task<IResult> PostSummarySweep(
        TurnSummarySender sender, CancellationToken ct)
    {
        TurnSummaryBackfillReport backfill = sender.Outbox.EnqueueClosed(DateTimeOffset.UtcNow);
        TurnSummarySweepReport sweep = await sender.SweepAsync(ct);
        return Results.Ok(new { backfill, sweep, outbox = sender.Outbox.Status() });
    }

    // Usage toplamları: filtre (since/until penceresi dahil), groupBy,
    // sort/dir + sayfalama.
    public static IResult GetUsageTotals(
        string? project, int? task, int? phase, string? lane,
        string? groupBy, TurnUsageReporter usage, DateTimeOffset? since = null,
        DateTimeOffset? until = null,
        int? limit = null, int? offset = null, string? sort = null, string? dir = null)
        => Results.Ok(usage.ReadUsageTotals(
            new TurnUsageFilter(project, task, phase, lane, since, until),
            groupBy, limit, offset, sort, dir));

    public static IResult GetUsageSeries(
        string? range, string? bucket, string? groupBy,
        string? project, int? task, int? phase, string? lane,
        TurnUsageReporter usage)
        => Results.Ok(usage.ReadUsageSeries(
            new TurnUsageFilter(project, task, phase, lane),
            range, bucket, groupBy));

    public static async Task<IResult> GetUsage(
        string id, TurnUsageReporter usage, CancellationToken ct)
        => Results.Ok(await usage.ReadTurnUsageAsync(id, ct));

    // Budanmış bir oturum için tekrar var olma kapısı; çift
    // tıklamada, turun hâlâ çalıştığı her durumda doğru sonuç.
    public static async Task<IResult> PostRevive(
        string id, TurnOrchestrator orchestrator, CancellationToken ct,
        [FromBody] ReviveTurnRequest? body = null)
        => Results.Ok(await orchestrator.ReviveTurnAsync(id, body?.Message, ct));
}
