using PriroTec.Conductor;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

/// <summary>The probe-vocabulary view of a recipe's evidence. The state is
/// the observation's own vocabulary and is never derived from the opinion;
/// an absent ceiling stays absent rather than becoming a number.</summary>
public sealed record RecipeEvidenceView(string State, string RunId, long? Ceiling, double? CeilingTps,
    string Why, string WhyCode = null, IReadOnlyDictionary<string, object> WhyParams = null)
{
    /// <summary>One observation's opinion: its run's measured ceiling and
    /// the why's code/text. No speculated numbers.</summary>
    public static RecipeEvidenceView Of(string state, string runId, long? ceiling, double? tps, CodedText why)
        => new(state, runId, ceiling, tps, why?.Text, why?.Code, why?.Params);
}

/// <summary>The probe-vocabulary view of a recipe's hardware fit. The state
/// is the observation's own vocabulary and is never derived from the opinion.</summary>
public sealed record RecipeHardwareView(string State, int? RecipeVramMib, long? RecipeRamMib,
    int? MachineVramMib, long? MachineRamMib, string Why, string WhyCode = null,
    IReadOnlyDictionary<string, object> WhyParams = null)
{
    /// <summary>One observation's coded why.</summary>
    public static RecipeHardwareView Of(string state, int? recipeVram, long? recipeRam,
        int? machineVram, long? machineRam, CodedText why)
        => new(state, recipeVram, recipeRam, machineVram, machineRam,
            why?.Text, why?.Code, why?.Params);
}

/// <summary>The why keys of the recipe opinions, listed together so they
/// can be registered as vocabulary.</summary>
public static class RecipeWhyCodes
{
    public const string EvidenceNoClaim = "probe.setup.recipe.evidence.no.claim";
    public const string EvidenceNotHere = "probe.setup.recipe.evidence.not.here";
    public const string EvidenceSearchCapped = "probe.setup.recipe.evidence.search.capped";
    public const string EvidenceKvMismatch = "probe.setup.recipe.evidence.kv.mismatch";
    public const string EvidenceUnusable = "probe.setup.recipe.evidence.unusable";
    public const string HardwareNoClaim = "probe.setup.recipe.hardware.no.claim";
    public const string HardwareUnknown = "probe.setup.recipe.hardware.unknown";
    public const string HardwareMismatch = "probe.setup.recipe.hardware.mismatch";
    public static readonly IReadOnlyList<string> All =
    [
        EvidenceNoClaim, EvidenceNotHere, EvidenceSearchCapped, EvidenceKvMismatch,
        EvidenceUnusable, HardwareNoClaim, HardwareUnknown, HardwareMismatch,
    ];
}
