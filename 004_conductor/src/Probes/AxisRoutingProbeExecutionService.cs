using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Probes;
using PriroTec.ProbeSuite.Orchestration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The one place that decides WHICH arm carries a run, from its axes — so the CLI entrance
/// (when the CLI drive's axes carry <c>kabiliyet/kod</c>, the run is a CODE run) and the HTTP
/// path share one routing rule instead of two that drift. A run carries exactly one family.
/// </summary>
public sealed class AxisRoutingProbeExecutionService : IProbeExecutionService
{
    private readonly ECliProbeExecutionService _cliArm;
    private readonly CCodeProbeExecutionService _codeArm;
    private readonly ReviewCliProbeExecutionService _reviewCliArm;

    public AxisRoutingProbeExecutionService(
        ECliProbeExecutionService cliArm,
        CCodeProbeExecutionService codeArm,
        ReviewCliProbeExecutionService reviewCliArm)
    {
        _cliArm = cliArm;
        _codeArm = codeArm;
        _reviewCliArm = reviewCliArm;
    }

    public Task<RunbookOrchestrationResult> ExecuteAsync(
        ProbeRunRecord run,
        IProgress<ProbeStepEvent>? progress = null,
        CancellationToken ct = default)
    {
        var families = Families(run.Axes);
        if (families.Count > 1)
        {
            throw new InvalidOperationException(ConductorMessages.Text(
                "probe.run.route#family.mixed",
                ("families", string.Join(" + ", families))));
        }

        return families.SingleOrDefault() switch
        {
            AxisFamily.Cli => _cliArm.ExecuteAsync(run, progress, ct),
            AxisFamily.Code => _codeArm.ExecuteAsync(run, progress, ct),
            AxisFamily.ReviewCli => _reviewCliArm.ExecuteAsync(run, progress, ct),
            _ => throw new InvalidOperationException(ConductorMessages.Text(
                "probe.run.route#family.unresolved",
                ("axes", string.Join(", ", run.Axes)))),
        };
    }

    /// <summary>True when a run would route to more than one family — exposed so the CLI
    /// entrance can name the diagnostic before mutating anything.</summary>
    public static bool IsMixedAxisFamily(IReadOnlyList<string> axes) => Families(axes).Count > 1;

    /// <summary>The fixture scenario the run's axes select, or <c>null</c> for the CLI family.</summary>
    public static string? FixtureScenarioOf(IReadOnlyList<string> axes) =>
        Families(axes)
            .Select(family => family switch
            {
                AxisFamily.Code => CCodeProbeExecutionService.FixtureScenarioId,
                AxisFamily.ReviewCli => ReviewCliProbeExecutionService.FixtureScenarioId,
                _ => null,
            })
            .FirstOrDefault(s => s is not null);

    private static IReadOnlyList<AxisFamily> Families(IReadOnlyList<string> axes)
    {
        var families = new List<AxisFamily>();
        families.AddRange(axes
            .Select(FamilyOf)
            .Distinct());
        return families;
    }

    private static AxisFamily FamilyOf(string axis) => MeasurementAxisIds.Normalize(axis) switch
    {
        "kabiliyet/kod" => AxisFamily.Code,
        "yol" => AxisFamily.Cli,
        "kabiliyet/review" => AxisFamily.ReviewCli,
        _ => throw new InvalidOperationException(ConductorMessages.Text(
            "probe.run.route#axis.unroutable",
            ("axis", axis))),
    };

    private enum AxisFamily
    {
        Cli,
        Code,
        ReviewCli,
    }
}
