using System.Collections.Generic;
using PriroTec.ProbeSuite.Evidence;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// The calibration screen's detail: the setup, the on-disk configuration, the
/// hardware, the free GPU memory at the start, the measured arms and the
/// judgment, plus the engine declaration and the acceptance that applied.
/// </summary>
public sealed record EffortDetail(
    EffortSetup Setup,
    DiskConfigView DiskConfig,
    HardwareSignature Hardware,
    /// <summary>GPU free memory recorded at the start, in MiB; <c>null</c> when that observation was unavailable (principle 16).</summary>
    long? FreeMemoryMib,
    IReadOnlyList<EffortArm> Arms,
    EffortJudgment Judgment)
{
    /// <summary>The verifier's declaration about the engine.</summary>
    public EffortEngineDeclaration EngineDeclaration { get; init; }

    /// <summary>The screen's completion acceptance for this run.</summary>
    public EffortAcceptance Acceptance { get; init; }
}
