/*
 * Validates a request to create a screen probe run, builds a queued run record and either only
 * stores it or stores and starts it under the GPU lock. PostCreate checks model, kind, optional
 * search top and then the effort overrides, and throws a rejection exception at the first failure.
 * NewScreenRun builds the record, and PostCreate copies it with the effort overrides applied.
 * Unless Execute is explicitly false, the GPU lock must be acquired before anything is stored.
 * Both paths answer 202 Accepted with the run's location and view.
 */
using System;
using System.Text.Json;
using PriroTec.ChildProcess.Windows;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Screens;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>screen run を作成する endpoint。search top は ceiling kind のみ受け付け、
/// 65,536 以下の場合は screen を始める前に拒否する。</summary>
public static class ProbeScreenEndpoints
{
    public static IResult PostCreate(CreateScreenRunBody body, IProbeRunStore store, ScreenRunRunner runner, GpuResourceLock gpuLock)
    {
        // The model is checked first, so a body missing both model and kind reports only the model
        // error.
        if (string.IsNullOrWhiteSpace(body.Model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }

        if (string.IsNullOrWhiteSpace(body.Kind))
        {
            throw ProbeRejection.Invalid("probe.kind.required", ConductorMessages.Text("probe.kind.required"),
                new { allowed = ProbeRunKinds.Screens }).ToException();
        }

        // Checks use the trimmed kind, while the unknown-kind and not-screen errors echo the
        // untrimmed body.Kind.
        var kind = body.Kind.Trim();
        if (!ProbeRunKinds.IsScreen(kind))
        {
            // An unknown kind gets the generic invalid-kind error, while a known kind that is not
            // a screen kind gets the not-screen message. Both errors list the allowed screen
            // kinds.
            throw (!ProbeRunKinds.IsKnown(kind)
                ? ProbeErrors.KindInvalid(body.Kind, ProbeRunKinds.Screens)
                : ProbeRejection.Invalid("probe.kind.invalid", ConductorMessages.Text("probe.kind.invalid#not.screen", ("kind", kind)),
                    new { allowed = ProbeRunKinds.Screens, kind = body.Kind })).ToException();
        }

        long? ceiling = null;
        if (body.SearchTop is { } requested)
        {
            if (kind != "ceiling")
            {
                throw ProbeRejection.Invalid("probe.screen.search.ceiling.required",
                    ConductorMessages.Text("probe.screen.search.ceiling.required"),
                    new { kind }).ToException();
            }

            // The baseline itself is rejected: a top of 65536 fails and 65537 passes.
            if (requested <= 65536L)
            {
                throw ProbeRejection.Invalid("probe.screen.search.below.baseline",
                    ConductorMessages.Text("probe.screen.search.below.baseline", ("top", requested), ("baseline", 65536L)),
                    new { baseline = 65536L, top = requested }).ToException();
            }

            ceiling = requested;
        }

        // Effort overrides are checked after the search top, so a ceiling body with repeats fails
        // here.
        var (repeats, requestTimeoutSeconds) = EffortOptions(body, kind);
        var run = NewScreenRun(body.Model.Trim(), kind, body.BaseUrl, ceiling) with
        {
            Repeats = repeats,
            RequestTimeoutSeconds = requestTimeoutSeconds,
        };
        // A null Execute counts as true, and only an explicit false creates a run that is not
        // started.
        var execute = body.Execute switch
        {
            false => false,
            _ => true,
        };

        // The lock is taken before any insert, so a busy GPU leaves no stored run. The kind is
        // passed twice in the holder.
        if (execute && !gpuLock.TryAcquire(GpuLockHolder.Of("screen", run.Id, run.ModelKey, kind, kind, DateTimeOffset.UtcNow)))
        {
            throw ProbeErrors.GpuBusy().ToException();
        }

        // These runs are stored as Queued, without taking the lock or calling the runner.
        if (!execute)
        {
            store.Insert(run);
            return Results.Accepted($"/probes/runs/{run.Id}", ProbeRunEndpoints.ToView(run));
        }

        // Insert and start are passed as a callback to HandOff on the lock acquired above.
        gpuLock.HandOff(() =>
        {
            store.Insert(run);
            runner.Start(run.Id);
        });

        return Results.Accepted($"/probes/runs/{run.Id}", ProbeRunEndpoints.ToView(run));
    }

    /// <summary>repeats と request timeout の上書きは effort kind のみ受け付け、それぞれの範囲を検証する。</summary>
    private static (int? Repeats, int? RequestTimeoutSeconds) EffortOptions(CreateScreenRunBody body, string kind)
    {
        // With neither override set, any kind passes and the record keeps nulls.
        if (body.Repeats is null && body.RequestTimeoutSeconds is null)
        {
            return (null, null);
        }

        // Any override at all on a kind other than effort is rejected.
        if (kind != "effort")
        {
            throw ProbeRejection.Invalid("probe.screen.effort.required",
                ConductorMessages.Text("probe.screen.effort.required"),
                new { kind }).ToException();
        }

        // The range is inclusive: 1 and 21 fail, while 2 and 20 pass.
        if (body.Repeats is { } requestedRepeats && (requestedRepeats < 2 || requestedRepeats > 20))
        {
            throw ProbeRejection.Invalid("probe.screen.effort.repeats.range",
                ConductorMessages.Text("probe.screen.effort.repeats.range", ("min", 2), ("max", 20)),
                new { min = 2, max = 20, value = requestedRepeats }).ToException();
        }

        // The casts truncate the TimeSpan bounds to whole seconds.
        var min = (int)EffortScreen.MinRequestTimeout.TotalSeconds;
        var max = (int)EffortScreen.MaxRequestTimeout.TotalSeconds;
        if (body.RequestTimeoutSeconds is { } requestedTimeout && (requestedTimeout < min || requestedTimeout > max))
        {
            throw ProbeRejection.Invalid("probe.screen.effort.timeout.range",
                ConductorMessages.Text("probe.screen.effort.timeout.range", ("min", min), ("max", max)),
                new { min, max, value = requestedTimeout }).ToException();
        }

        return (body.Repeats, body.RequestTimeoutSeconds);
    }

    /// <summary>
    /// The new id is a Guid in 32-hex-digit "n" format. Both timestamps share one UTC instant, and
    /// a blank base URL becomes null.
    /// </summary>
    internal static ProbeRunRecord NewScreenRun(string modelKey, string kind, string baseUrl, long? searchTop, string? sweepId = null)
    {
        var now = DateTimeOffset.UtcNow;
        return new ProbeRunRecord(
            Guid.NewGuid().ToString("n"),
            modelKey,
            ProbeRunStatus.Queued,
            ProbePlanType.Screen,
            Array.Empty<string>(),
            null,
            string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim(),
            null, null, null, null, null, null, null, null,
            now,
            now,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            kind,
            searchTop,
            sweepId,
            null,
            null);
    }
}
