/*
 * Nine members with implicit values 0 to 8 in declared order, so inserting or reordering shifts
 * later numbers.
 */
namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>Yol x kabiliyet matrislerinin kabiliyet ekseni.</summary>
public enum MeasurementCapability
{
    DiskConfigPreflight,
    DiskConfigHash,
    EffectiveConfig,
    EffectiveConfigValidation,
    Reasoning,
    FailureModeVisibility,
    ScoreText,
    SetReconciliation,
    LoadGateAndGpuSingleton,
}
