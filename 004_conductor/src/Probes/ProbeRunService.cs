using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Coordinates a probe run from the client's perspective (conductor.md §22): a
/// convenience wrapper over the probe-axis orchestrator (§23).
/// </summary>
public sealed class ProbeRunService
{
    private readonly IProbeRunStore store;
    private readonly ProbeRunRunner runner;
    private readonly GpuResourceLock gpuLock;
    private readonly IEnvelopeProfileStore envelopes;
    private readonly IProbeFixtureStore fixtures;

    /// <summary>Creates the service.</summary>
    /// <param name="store">The probe-run store.</param>
    /// <param name="runner">The background runner.</param>
    /// <param name="gpuLock">The probe-run queue lock (§22.4).</param>
    /// <param name="envelopes">The envelope profile store (§4.2).</param>
    /// <param name="fixtures">The probe fixture store (§15).</param>
    public ProbeRunService(IProbeRunStore store, ProbeRunRunner runner,
        GpuResourceLock gpuLock, IEnvelopeProfileStore envelopes, IProbeFixtureStore fixtures)
    {
        this.store = store;
        this.runner = runner;
        this.gpuLock = gpuLock;
        this.envelopes = envelopes;
        this.fixtures = fixtures;
    }

    /// <summary>Kosuyu dogrular ve kaydeder; execute ise GPU kilidiyle arka plana devreder.</summary>
    public ProbeOutcome<ProbeRunRecord> Create(CreateProbeRunBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Model)) return ProbeErrors.ModelRequired();
        var axes = (body.Axes ?? []).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct(StringComparer.Ordinal).ToList();
        if (RejectAxes(axes) is { } rejection) return rejection;
        var cases = (body.Cases ?? []).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();
        var run = BuildRun(body, Guid.NewGuid().ToString("n"), DateTimeOffset.UtcNow, axes,
            string.IsNullOrWhiteSpace(body.Sampling) ? null : body.Sampling.Trim(), cases);
        // Fikstur surumu kosu baslamadan dondurulur.
        if (AxisRoutingProbeExecutionService.FixtureScenarioOf(axes) is { } scenario)
        {
            var version = fixtures.Latest(scenario);
            if (version is null) return ProbeErrors.FixtureMissing(scenario);
            run = run with { FixtureVersionId = version.Id };
        }
        if (body.Execute is false)
        {
            store.Insert(run);
            return run;
        }
        if (!gpuLock.TryAcquire(GpuLockHolder.Of(GpuLockKinds.ProbeRun, run.Id, run.ModelKey, axes[0], string.Join(",", axes), DateTimeOffset.UtcNow)))
            return ProbeErrors.GpuBusy();
        gpuLock.HandOff(() =>
        {
            store.Insert(run);
            runner.Start(run.Id);
        });
        return run;
    }

    /// <summary>
    /// Validation common to every submitted run, checked once the profile has resolved
    /// (§9): an empty <c>axes</c> list, retired axes, axes that are not canonical, and a
    /// combination mixing measurement and score axes (§23.2) — each rejected up front,
    /// never deferred to the execution service.
    /// </summary>
    /// <param name="axes">The resolved axis ids.</param>
    /// <returns>The rejection, or <c>null</c> when valid.</returns>
    private static ProbeRejection? RejectAxes(List<string> axes)
    {
        if (axes.Count == 0)
        {
            return ProbeRejection.Invalid("probe.axes.required",
                ConductorMessages.Text("probe.axes.required"),
                new { known_axes = MeasurementAxisIds.Canonical.Where(a => !MeasurementAxisIds.IsRetired(a)) });
        }

        List<string> retiredAxes = axes.Where(MeasurementAxisIds.IsRetired)
            .Distinct(StringComparer.Ordinal).ToList();
        if (retiredAxes.Count > 0)
        {
            return ProbeErrors.AxisRetired(retiredAxes,
                ConductorMessages.Text("probe.axis.retired#part.what.run"));
        }

        List<string> unknownAxes = axes.Where(axis => !MeasurementAxisIds.IsCanonical(axis))
            .Distinct(StringComparer.Ordinal).ToList();
        if (unknownAxes.Count > 0)
        {
            return ProbeRejection.Invalid("probe.axis.unknown",
                ConductorMessages.Text("probe.axis.unknown"),
                new { axes = unknownAxes, known_axes = MeasurementAxisIds.Canonical });
        }

        if (AxisRoutingProbeExecutionService.IsMixedAxisFamily(axes))
        {
            return ProbeRejection.Invalid("probe.axis.family.mixed",
                ConductorMessages.Text("probe.axis.family.mixed"), null);
        }

        return null;
    }

    /// <summary>
    /// Builds the initial persisted run record — §22.4 request validation has already
    /// passed by the time this is called. <paramref name="cases"/> records the scenario
    /// case id(s) a run-case request carried, for the audit trail; empty for a standard
    /// run.
    /// </summary>
    /// <param name="body">The submitted request body.</param>
    /// <param name="runId">The new run's identifier.</param>
    /// <param name="now">The current time.</param>
    /// <param name="axes">The resolved axis ids.</param>
    /// <param name="sampling">The resolved sampling JSON.</param>
    /// <param name="cases">The run's target scenario case id(s).</param>
    /// <returns>The fresh Queued-status record.</returns>
    private ProbeRunRecord BuildRun(CreateProbeRunBody body, string runId, DateTimeOffset now,
        List<string> axes, string? sampling, List<string> cases)
    {
        // The first axis that maps to an arm supplies the tracked envelope profile, which is
        // resolved together with the submitted context and output numbers.
        string? arm = axes.Select(CampaignArms.ArmOfAxis).FirstOrDefault(arm => arm is not null);
        EnvelopeProfile? tracked = arm is null ? null : envelopes.Get(body.Model.Trim(), arm);
        EnvelopeProfileResolver.Resolved resolved = EnvelopeProfileResolver.Resolve(
            tracked, body.ContextLength, body.DeclaredContext, body.MaxOutput);
        return new ProbeRunRecord(
            Id: runId,
            ModelKey: body.Model.Trim(),
            Status: ProbeRunStatus.Queued,
            PlanType: ParsePlan(body.Plan),
            Axes: axes,
            RepoRoot: string.IsNullOrWhiteSpace(body.RepoRoot) ? null : body.RepoRoot.Trim(),
            BaseUrl: string.IsNullOrWhiteSpace(body.BaseUrl) ? null : body.BaseUrl.Trim(),
            null, null, null, null, null, null, null, null,
            CreatedAt: now,
            UpdatedAt: now,
            CompletedAt: null,
            ContextLength: resolved.ContextLength,
            DeclaredContextTokens: resolved.DeclaredContext,
            MaxOutputTokens: resolved.MaxOutput,
            SamplingDeclared: sampling,
            Cases: cases);
    }

    /// <summary>
    /// Maps a client <c>plan</c> string to a <see cref="ProbePlanType"/>
    /// (conductor.md §22.3) — aliases accepted, unknown values fall back to the
    /// arbitrary axis selection.
    /// </summary>
    /// <param name="plan">The client string, possibly empty.</param>
    /// <returns>The plan type.</returns>
    private static ProbePlanType ParsePlan(string? plan) =>
        plan?.Trim().ToLowerInvariant() switch
        {
            "new_candidate" or "new-candidate" => ProbePlanType.NewCandidate,
            "env_verify" or "env-verify" => ProbePlanType.EnvVerify,
            "custom_axes" or "custom-axes" => ProbePlanType.CustomAxes,
            "" or null => ProbePlanType.NewCandidate,
            _ => ProbePlanType.CustomAxes,
        };
}
