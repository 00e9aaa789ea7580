using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch;

/// <param name="Target">The composed invocation: path, args, SEAT, TERMINATION.</param>
/// <param name="ResolvedVersion">The filename version on the composed path, or null.</param>
/// <param name="Failure">
/// Why there is no target - legacy composition, an unparseable command, or (later)
/// a relative path or a missing provenance record. Set means try nothing: a launch
/// that would not launch is a typed rejection BEFORE any room is seated, because
/// a claim that dies mid-setup still burned a seat and left a room behind.
/// </param>
/// <param name="Source">
/// Where the invocation came from: <c>&quot;argv&quot;</c> or <c>&quot;default&quot;</c>
/// - named where the legacy form only ever had it implied, because the default
/// is not something the caller asked for (it is an Install setting, open case
/// 202607200449).
/// </param>
/// <param name="Evidence">
/// The version observed in the FILENAME, or null when this line carries
/// no version. About-time-of-check: this can move before use. Under the Hand the
/// enforcing record is path + file identity + SHA256, never the
/// filename (open case 202607200449). Proof of binding is the run's own observation.
/// </param>
/// <param name="ExeSource">
/// Where the Claude EXECUTABLE itself came from (<c>argv</c> / <c>setting:claude-path</c> /
/// <c>owner-path-policy</c> / install default) - recorded only when the composed command
/// resolves through <c>conductor lane launch</c> (contract 20260722-claude-exe-asked-right;
/// null on the legacy Lanes line).
/// </param>
public sealed record LaneLaunch(
    LaunchTarget Target,
    string? BridgeCommand,
    string? ClaudePath,
    string? ResolvedVersion,
    ConductorError? Failure,
    string Source,
    string? Evidence,
    string? ExeSource = null)
{
    public bool Ok => Failure is null;
}

/// <param name="ClaudePath">The effective <see cref="WslClaudePath"/> value after §3.5 composition.</param>
/// <param name="ClaudePathSource">The run signature (<c>argv</c> / <c>setting:claude-path</c> / <c>config</c>).</param>
/// <param name="PathBlock">
/// <c>migration_required</c> when only the legacy binary read stream survived (§3.4) -- NAMED so
/// a field reader can tell a blocked start from a defaulted one; null on a clean machine.
/// </param>
public sealed record LaunchDefaults(
    string Command, string ClaudePath, string Target,
    string? WindowsClaudePath = null, string ClaudePathSource = "config",
    string? PathBlock = null)
{
    // The configuration key that holds the WSL Claude path.
    public const string WslClaudePathKey = "Conductor:Runner:ClaudePath";

    // Prefer the observed local Linux executable before the compatibility default.
    public static ResolvedRunnerPath WslClaudePath(ConductorOptions options, IRunnerPathStore paths)
        => RunnerPathResolver.Resolve(paths, "claude", "wsl", options.Runner.ClaudePath);

    // Precedence and SOURCE are born out of THAT resolution, so the value the run uses
    // and the source it signs cannot disagree.
    public static LaunchDefaults Of(
        ConductorOptions options, IMachineSettingsStore machine, IRunnerPathStore paths)
    {
        var wsl = WslClaudePath(options, paths);
        var windows = RunnerPathResolver.Resolve(paths, "claude", "windows", null);
        return new LaunchDefaults(
            options.Runner.Command,
            wsl.Value ?? options.Runner.ClaudePath,
            machine.Get("runner.target.default"),
            windows.Value,
            ClaudeExeSources.Of(wsl.Source),
            paths.MigrationBlock());
    }

}
