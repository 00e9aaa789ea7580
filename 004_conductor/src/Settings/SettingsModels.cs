namespace PriroTec.Conductor.Settings;

/// <summary>
/// PUT /settings/lane/seats/{role} body. Target, ClaudePath, Enabled, and
/// Profile write only the machine-local layer.
/// Null field = inherit. Role is the path segment.
/// </summary>
public sealed record LaneSeatBody(
    string Role,
    string? Target,
    string? ClaudePath,
    bool? Enabled,
    string? Profile,
    IReadOnlyList<string>? Areas = null,
    string? Kind = null);

/// <summary>PUT body for one project checkout path.</summary>
public sealed record ProjectCheckoutBody(string Project, string Path);

/// <summary>PUT body for one project expected branch.</summary>
public sealed record ExpectedBranchBody(string Project, string Path, string Branch);

/// <summary>PUT body for writing one scoped machine (layer 2) setting.</summary>
public sealed record MachineSettingBody(string Value);

/// <summary>PUT body for writing a runner path.</summary>
public sealed record RunnerPathBody(string Path);

/// <summary>PUT body for writing the global project root path.</summary>
public sealed record ProjectRootBody(string Path);
