/// <summary>
/// Parsed options for the e_* runbook commands. Optional values left null
/// fall back to the command's own defaults.
/// </summary>
internal sealed record ECliOptions(
    string Model,
    string[] Traps,
    int? Repeat,
    string OutDir,
    string RunId,
    string BaseUrl,
    string Arm,
    string ScenarioPath,
    double? TimeoutMinutes,
    string ClaudePath,
    string? LmStudioUrl = null,
    bool Frontier = false,
    // Null = the runner's own default.
    double? HealthTimeoutSeconds = null);
