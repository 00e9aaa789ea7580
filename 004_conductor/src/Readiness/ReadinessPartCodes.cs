namespace PriroTec.Conductor.Readiness;

/// <summary>The <see cref="CodedPart"/> codes a readiness item's parts array may carry for the phase area.</summary>
public static class ReadinessPartCodes
{
    /// <summary>The phase-mode verdict that no valid area choice was made.</summary>
    public const string PhaseAreaChoiceInvalid = "turn.readiness.phase.area.choice.invalid";

    /// <summary>The phase-mode verdict that the area choice is ambiguous.</summary>
    public const string PhaseAreaAmbiguous = "turn.readiness.phase.area.ambiguous";

    /// <summary>Every code defined in this class.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        PhaseAreaChoiceInvalid,
        PhaseAreaAmbiguous,
    ];
}
