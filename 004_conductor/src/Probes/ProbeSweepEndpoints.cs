/*
 * HTTP handlers for a two-arm ceiling sweep of one model, whose arms are probe runs grouped by
 * sweep id in the store. PostCreate starts the first arm, and PostContinue adds the second only
 * after the first has finished with a measured ceiling and the on-disk KV cache quantization has
 * changed. Every response is built by Read, which pairs each member run with its measured ceiling.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration.Screens;
using PriroTec.LmStudio;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

public static class ProbeSweepEndpoints
{
    public static IResult PostCreate(CreateSweepBody body, IProbeRunStore store, ScreenRunRunner runner, GpuResourceLock gpuLock, IScreenConfigReader configReader)
    {
        if (string.IsNullOrWhiteSpace(body.Model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }
        // The trimmed key is used for config resolution, the lock holder and the run alike.
        var modelKey = body.Model.Trim();
        var resolution = configReader.Resolve(modelKey);
        // Any state other than Readable rejects the request before any lock is taken.
        if (resolution.Snapshot.State != LoadConfigState.Readable)
        {
            throw ConfigUnreadable(resolution.Snapshot.State, ConductorMessages.Text("probe.sweep.config.unreadable#start"));
        }
        var sweepId = Guid.NewGuid().ToString("n");
        // Tags the lock as arm 1 of this sweep; if the lock is already held, the request fails as
        // GPU busy and nothing is stored.
        if (!gpuLock.TryAcquire(GpuLockHolder.Of("sweep", sweepId, modelKey, "1", "1. kol", DateTimeOffset.UtcNow)))
        {
            throw ProbeErrors.GpuBusy().ToException();
        }
        // The run is inserted and started only inside the callback given to HandOff, after the
        // lock was acquired.
        gpuLock.HandOff(() =>
        {
            var run = ProbeScreenEndpoints.NewScreenRun(modelKey, "ceiling", body.BaseUrl, body.SearchTop, sweepId);
            store.Insert(run);
            runner.Start(run.Id);
        });
        return Results.Accepted("/probes/sweeps/" + sweepId, Read(sweepId, modelKey, store));
    }

    public static IResult GetSweep(string id, IProbeRunStore store)
    {
        var members = store.ListBySweep(id);
        // A sweep exists only through its runs, so an id with no members is reported as not found;
        // the model key comes from the first listed member.
        return members.Count == 0 ? throw ProbeErrors.SweepNotFound(id).ToException() : Results.Ok(Read(id, members[0].ModelKey, store));
    }

    public static IResult PostContinue(string id, IProbeRunStore store, ScreenRunRunner runner, GpuResourceLock gpuLock, IScreenConfigReader configReader)
    {
        var members = store.ListBySweep(id);
        if (members.Count == 0)
        {
            throw ProbeErrors.SweepNotFound(id).ToException();
        }
        // The guards run in this order: a queued or running arm, a sweep that already has two or
        // more members, an unmeasured first arm, unreadable config, unchanged KV quantization, and
        // finally a busy GPU.
        if (members.Any(r => r.Status is ProbeRunStatus.Queued or ProbeRunStatus.Running))
        {
            throw Conflict("probe.sweep.arm.running", ConductorMessages.Text("probe.sweep.arm.running"));
        }
        if (members.Count >= 2)
        {
            throw Conflict("probe.sweep.complete", ConductorMessages.Text("probe.sweep.complete", ("count", members.Count)));
        }
        var first = members[0];
        if (MeasuredCeilingReader.FromRun(first) is not { } ceiling)
        {
            throw Conflict("probe.sweep.arm.not.measured", ConductorMessages.Text("probe.sweep.arm.not.measured"));
        }
        var resolution = configReader.Resolve(first.ModelKey);
        if (resolution.Snapshot.State != LoadConfigState.Readable)
        {
            throw ConfigUnreadable(resolution.Snapshot.State, ConductorMessages.Text("probe.sweep.config.unreadable#second.arm"));
        }
        // The second arm needs a different KV cache setting; if K and V both match, the conflict
        // returns both arms' quantization values and config hashes.
        if (Same(ceiling.KCacheQuantization, resolution.Snapshot.KCacheQuantization) && Same(ceiling.VCacheQuantization, resolution.Snapshot.VCacheQuantization))
        {
            throw ProbeRejection.Conflict("probe.sweep.kv.unchanged", ConductorMessages.Text("probe.sweep.kv.unchanged"), new
            {
                arm1 = new
                {
                    kcache = ceiling.KCacheQuantization,
                    vcache = ceiling.VCacheQuantization,
                    disk = ceiling.DiskConfigHash
                }
                ,
                arm2 = new
                {
                    kcache = resolution.Snapshot.KCacheQuantization,
                    vcache = resolution.Snapshot.VCacheQuantization,
                    disk = resolution.Snapshot.ContentHash
                }
            }).ToException();
        }
        if (!gpuLock.TryAcquire(GpuLockHolder.Of("sweep", id, first.ModelKey, "2", "2. kol", DateTimeOffset.UtcNow)))
        {
            throw ProbeErrors.GpuBusy().ToException();
        }
        gpuLock.HandOff(() =>
        {
            // Copies the first arm's model, base URL and search limit, and reuses the existing
            // sweep id so the new run joins that sweep.
            var run = ProbeScreenEndpoints.NewScreenRun(first.ModelKey, "ceiling", first.BaseUrl, first.SearchTop, id);
            store.Insert(run);
            runner.Start(run.Id);
        });
        return Results.Accepted("/probes/sweeps/" + id, Read(id, first.ModelKey, store));
    }

    private static SweepView Read(string sweepId, string modelKey, IProbeRunStore store)
    {
        var members = store.ListBySweep(sweepId);
        // Ceilings stay index-aligned with members; a run that has not been measured gives a null
        // entry.
        var ceilings = members.Select(MeasuredCeilingReader.FromRun).ToList();
        return SweepComparison.Build(sweepId, modelKey, members, ceilings);
    }

    private static ConductorException Conflict(string code, string detail) => ProbeRejection.Conflict(code, detail, null).ToException();

    private static ConductorException ConfigUnreadable(LoadConfigState state, string detail) => ProbeRejection.Unavailable("probe.sweep.config.unreadable", detail, new
    {
        state = state.ToString()
    }).ToException();

    /// <summary>
    /// Compares ordinally, and two nulls count as equal, so a setting left unset on both arms
    /// counts as unchanged.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);
}
