/*
 * Prepares the LM Studio runtime for a turn's model under the shared GPU lock. It lists the loaded
 * instances, unloads every other instance that no in-use entry claims, and loads the requested
 * model only when a context length is given. PrepareAsync owns the lock and the reservation,
 * PrepareHeldAsync does the HTTP work through LmStudioModelLifecycle, and Plan decides which
 * instances to unload. Failures that block the turn become rejected outcomes. Lesser failures
 * become notes, returned with the ids that were actually unloaded.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Probes;
using PriroTec.LmStudio;
using static PriroTec.Conductor.Messages.ConductorMessages;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>LM Studio の load 状態を読み、不要な instance を unload して必要モデルを load する local runtime 操作。</summary>
public sealed class LmStudioLocalModelLoader : ILocalModelLoader
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly GpuResourceLock gpuLock;
    /// <summary>
    /// Optional: when null, the system clock stamps the lock holder's time.
    /// </summary>
    private readonly TimeProvider? clock;

    public LmStudioLocalModelLoader(
        IHttpClientFactory httpClientFactory, GpuResourceLock gpuLock, TimeProvider? clock = null)
    {
        this.httpClientFactory = httpClientFactory;
        this.gpuLock = gpuLock;
        this.clock = clock;
    }

    public async Task<LocalModelPrepareOutcome> PrepareAsync(
        LocalModelPrepareRequest request, CancellationToken cancellationToken = default)
    {
        var modelKey = request.ModelKey;
        // GPU lock を取らずに load すると直前の load と重複し GPU VRAM を二重消費する。
        var holder = GpuLockHolder.Of(
            "turn-load", $"turn-load:{modelKey}", modelKey, "turn-load",
            Text("dispatch.local.load.holder"), (clock ?? TimeProvider.System).GetUtcNow());
        if (!gpuLock.TryAcquire(holder))
        {
            // The holder is read after the failed acquire and may be null, which HolderText
            // renders as an unknown holder.
            var heldBy = gpuLock.Snapshot().Holder;
            // context 指定があれば load できないので拒否する。指定が無ければ予約だけ保持し、unload しなかった旨を残す。
            if (request.ContextLength is not null)
                return LocalModelPrepareOutcome.Rejected(GpuBusy(modelKey, heldBy));
            request.Reservation?.Hold(modelKey);
            return new LocalModelPrepareOutcome(null, Array.Empty<string>(),
                new[] { Text("dispatch.local.unload.gpu.busy", ("model", modelKey), ("holder", HolderText(heldBy))) });
        }

        try
        {
            var outcome = await PrepareHeldAsync(request, cancellationToken);
            // 準備できたモデルだけを予約に保持する。
            if (outcome.Ready) request.Reservation?.Hold(modelKey);
            return outcome;
        }
        finally
        {
            // The release sits in finally, so an exception thrown from PrepareHeldAsync still
            // frees the lock. The lock was only taken when TryAcquire succeeded, so this never
            // releases someone else's hold.
            gpuLock.Release();
        }
    }

    private async Task<LocalModelPrepareOutcome> PrepareHeldAsync(
        LocalModelPrepareRequest request, CancellationToken cancellationToken)
    {
        var modelKey = request.ModelKey;
        var httpClient = httpClientFactory.CreateClient("lmstudio");
        // 各操作を呼ぶ前に BaseAddress の未設定を一度だけ検出して報告する。
        if (httpClient.BaseAddress is null)
        {
            var unconfigured = Text("dispatch.local.address.unset");
            // With a context length requested, a missing address blocks the load and is rejected.
            // Without one, it only becomes a note, and nothing is unloaded.
            return request.ContextLength is { } unconfiguredContext
                ? LocalModelPrepareOutcome.Rejected(Failed(modelKey, unconfiguredContext, unconfigured))
                : new LocalModelPrepareOutcome(null, Array.Empty<string>(),
                    new[] { Text("dispatch.local.unload.unread", ("model", modelKey), ("error", unconfigured)) });
        }
        var lifecycle = new LmStudioModelLifecycle(httpClient);

        var unloaded = new List<string>();
        var notes = new List<string>();

        // This stays null when listing fails with an expected failure. Unloading is then skipped,
        // but a requested load is still attempted. Failures that ExpectedFailures does not accept
        // propagate out of the method.
        System.Collections.Generic.IReadOnlyList<LmStudioLoadedInstance>? loaded = null;
        try
        {
            loaded = await lifecycle.ListLoadedAsync(cancellationToken);
        }
        catch (Exception failure) when (ExpectedFailures.IsExpected(failure, cancellationToken))
        {
            notes.Add(Text("dispatch.local.unload.unread", ("model", modelKey), ("error", failure.Message)));
        }

        if (loaded is not null)
        {
            var plan = Plan(loaded, modelKey, request.InUse());
            // A single conflict rejects the whole prepare before any instance is unloaded, so
            // nothing that a running turn uses is touched.
            if (plan.Inaccessible.Count > 0)
                return LocalModelPrepareOutcome.Rejected(InUse(modelKey, plan.Inaccessible));

            // Each unload is tried on its own, and a failure is only noted. The ids in unloaded
            // are therefore the ones that succeeded, and the load still proceeds afterwards.
            foreach (var instanceId in plan.ToUnload)
            {
                try
                {
                    await lifecycle.UnloadAsync(instanceId, cancellationToken);
                    unloaded.Add(instanceId);
                }
                catch (Exception failure) when (ExpectedFailures.IsExpected(failure, cancellationToken))
                {
                    notes.Add(Text("dispatch.local.unload.failed", ("instance", instanceId), ("error", failure.Message)));
                }
            }
        }

        // ContextLength の指定が無ければ unload だけで成功として返す。
        if (request.ContextLength is not { } contextLength)
            return new LocalModelPrepareOutcome(null, unloaded, notes);

        try
        {
            var result = await lifecycle.LoadAsync(modelKey, contextLength, null, cancellationToken);
            // A completed request that does not report Loaded is rejected with the server's
            // status. The unloads already done are still reported.
            if (!result.Loaded)
                return LocalModelPrepareOutcome.Rejected(
                    Failed(modelKey, contextLength, Text("dispatch.local.load.status", ("status", result.Status))),
                    unloaded, notes);
            return new LocalModelPrepareOutcome(null, unloaded, notes);
        }
        catch (Exception failure) when (ExpectedFailures.IsExpected(failure, cancellationToken))
        {
            // Expected exceptions from the load are turned into a rejection that keeps the
            // unloaded ids and notes gathered so far.
            return LocalModelPrepareOutcome.Rejected(Failed(modelKey, contextLength, failure.Message), unloaded, notes);
        }
    }

    /// <summary>target 以外の load 済み instance を、unload 対象と使用中で衝突するものに分ける。</summary>
    public static (IReadOnlyList<string> ToUnload, IReadOnlyList<LocalModelInUse> Inaccessible)
        Plan(IReadOnlyList<LmStudioLoadedInstance> loaded, string modelKey, IReadOnlyList<LocalModelInUse> inUse)
    {
        var toUnload = new List<string>();
        var inaccessible = new List<LocalModelInUse>();
        foreach (var instance in loaded)
        {
            // All comparisons ignore case. Example: loaded [A, b, C], modelKey "B", inUse [C in
            // turn t1]. Here b is skipped as the target, C goes to Inaccessible with the t1 entry,
            // and A goes to ToUnload. When inUse has several entries for one model, only the first
            // is reported.
            if (string.Equals(instance.Id, modelKey, StringComparison.OrdinalIgnoreCase)) continue;
            if (inUse.FirstOrDefault(u => string.Equals(u.Model, instance.Id, StringComparison.OrdinalIgnoreCase)) is { } conflict)
                inaccessible.Add(conflict);
            else
                toUnload.Add(instance.Id);
        }
        return (toUnload, inaccessible);
    }

    /// <summary>
    /// Formats the holder as its kind and id, or uses the unknown-holder text when no holder was
    /// read.
    /// </summary>
    private static string HolderText(GpuLockHolder? holder) =>
        holder is not null
            ? $"{holder.Kind} {holder.Id}"
            : Text("dispatch.local.load.gpu.busy#part.holder.unknown");

    private static ConductorError GpuBusy(string modelKey, GpuLockHolder? holder) =>
        ConductorError.Rejected("turn.profile.local.load.gpu.busy", Text("dispatch.local.load.gpu.busy", ("model", modelKey), ("holder", HolderText(holder))));

    /// <summary>
    /// Every conflicting model and turn is listed in the message, joined with ", ".
    /// </summary>
    private static ConductorError InUse(string modelKey, IReadOnlyList<LocalModelInUse> conflicts) =>
        ConductorError.Rejected("turn.profile.local.model.in.use", Text("dispatch.local.model.in.use", ("model", modelKey), ("uses", string.Join(", ", conflicts.Select(c => Text("dispatch.local.model.in.use#part.use", ("model", c.Model), ("turn", c.Turn)))))));

    /// <summary>
    /// Shared by the unset-address case, a non-loaded status, and load exceptions, so all three
    /// carry the same error code with the model and context length.
    /// </summary>
    private static ConductorError Failed(string modelKey, long contextLength, string error) =>
        ConductorError.Rejected("turn.profile.local.load.failed", Text("dispatch.local.load.failed", ("model", modelKey), ("context", contextLength), ("error", error)));
}
