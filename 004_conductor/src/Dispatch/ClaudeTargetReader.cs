using System.Diagnostics.CodeAnalysis;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;
using static PriroTec.Conductor.Messages.ConductorMessages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The three places the Claude CLI can run from, by their names on the wire.
/// </summary>
public static class ClaudeTargetNames
{
    public const string Windows = "windows";

    public const string Wsl = "wsl";

    /// <summary>The host Lead itself is running on, whatever that host is.</summary>
    public const string Local = "local";

    /// <remarks>
    /// A fixed order, so readings surface in a fixed, reviewable order.
    /// </remarks>
    public static readonly IReadOnlyList<string> All = [Windows, Wsl, Local];
}

/// <summary>
/// One target's whole reading: which shell, which exe (or none), and whether it
/// runs.
/// </summary>
/// <param name="Name">The launch target this is for — <see cref="ClaudeTargetNames"/>.</param>
/// <param name="Runner">The resolved CLI name — <c>claude</c>.</param>
/// <param name="Shell">How the CLI is run — <c>windows</c> or <c>wsl</c>.</param>
/// <param name="Configured">What the seam says, verbatim — <c>null</c> when nothing is set.</param>
/// <param name="ConfiguredSource">Which layer set <paramref name="Configured"/>.</param>
/// <param name="ResolvedPath">The exe that would be launched, exact as written; <c>null</c> when there is none.</param>
/// <param name="Version">The product version of the resolved Windows exe; <c>null</c> otherwise.</param>
/// <param name="ExeSource">
/// How <paramref name="ResolvedPath"/> was found; <c>null</c> when the target is broken.
/// </param>
/// <param name="Status">
/// One of <c>ok</c>, <c>broken</c> (no CLI here — <paramref name="Detail"/> says so)
/// or <c>unmeasured</c> (a path is set but not checked).
/// </param>
/// <param name="Code">
/// The message code behind a <c>broken</c> reading —
/// <see cref="ClaudeTargetReader.UnsetCode"/> or <see cref="ClaudeTargetReader.UnresolvedCode"/>;
/// <c>null</c> otherwise.
/// </param>
/// <param name="Detail">
/// The explanation: the exe and where it came from, the reason resolution
/// stopped, or the setting to fill in.
/// </param>
/// <remarks>
/// <see cref="Shell"/> + <see cref="ResolvedPath"/> + <see cref="Status"/> are the
/// whole claim. The rest is for explaining it: naming where the value came from
/// is what turns a bare path into something a user can act on when it is wrong.
/// </remarks>
public sealed record ClaudeTargetReading(
    string Name,
    string Runner,
    string Shell,
    string Configured,
    string ConfiguredSource,
    string ResolvedPath,
    string Version,
    string ExeSource,
    string Status,
    string Code,
    string Detail)
{
    /// <remarks>
    /// From the failure's coded parameters: the reason, its code, and each of the
    /// machine's keys.
    /// </remarks>
    public IReadOnlyDictionary<string, object> Params { get; init; }
}

/// <summary>
/// Reads each Claude target's resolved CLI and what it reports. A target that is
/// broken still reads, with <c>ResolvedPath</c>, version and exe-source all <c>null</c>.
/// </summary>
public sealed class ClaudeTargetReader
{
    /// <remarks>
    /// Windows only.
    /// </remarks>
    public const string UnresolvedCode = "claude.exe.unresolved";

    /// <summary>A shell target has no exe configured.</summary>
    public const string UnsetCode = "claude.path.unset";

    private ClaudeWindowsInstall windowsInstall;

    /// <param name="paths">The runner-path store the reader resolves from.</param>
    /// <param name="options">The Conductor options.</param>
    /// <param name="windowsInstall">
    /// The Windows install scan for the auto fallback; <c>null</c> builds the default one.
    /// </param>
    public ClaudeTargetReader(IRunnerPathStore paths, IOptions<ConductorOptions> options, ClaudeWindowsInstall windowsInstall = null)
    {
        this.paths = paths;
        this.options = options;
        this.windowsInstall = windowsInstall;
    }

    private IRunnerPathStore paths;

    private IOptions<ConductorOptions> options;

    public ClaudeWindowsInstall WindowsInstall => windowsInstall ?? ClaudeWindowsInstall.Default();

    /// <remarks>
    /// In <see cref="ClaudeTargetNames.All"/> order.
    /// </remarks>
    public IReadOnlyList<ClaudeTargetReading> ReadAll() =>
        [.. ClaudeTargetNames.All.Select(Read)];

    /// <summary>
    /// The shells enabled seats run Claude Code on, <c>windows</c> before <c>wsl</c>.
    /// </summary>
    /// <remarks>
    /// <para>A seat with no shell target of its own falls back to the default.
    /// Lead's own host is never part of this: only <c>windows</c> and <c>wsl</c>
    /// are counted.</para>
    /// <para>Disabled seats launch nothing, so they are left out rather than
    /// folded into the default.</para>
    /// </remarks>
    public static IReadOnlyList<string> InUse(LanesConfig lanes, string defaultTarget)
    {
        var fallback = Normalize(defaultTarget);
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (fallback is not null)
        {
            present.Add(fallback);
        }

        foreach (var seat in lanes.Seats.Where(seat => !seat.IsDisabled))
        {
            if ((Normalize(seat.Target) ?? fallback) is { } resolved)
            {
                present.Add(resolved);
            }
        }

        return [.. new[] { ClaudeTargetNames.Windows, ClaudeTargetNames.Wsl }.Where(present.Contains)];
    }

    public ClaudeTargetReading Read(string name) =>
        name switch
        {
            ClaudeTargetNames.Windows => Windows(),
            ClaudeTargetNames.Wsl => Shell(name, Text("dispatch.claude.target.unmeasured#part.where.wsl")),
            ClaudeTargetNames.Local => Shell(name, Text("dispatch.claude.target.unmeasured#part.where.local")),
            _ => throw new ArgumentOutOfRangeException(
                nameof(name), name, Text(
                    "dispatch.claude.target.unknown",
                    ("targets", string.Join(", ", ClaudeTargetNames.All)))),
        };

    ClaudeTargetReading Windows()
    {
        var seam = RunnerPathResolver.Resolve(paths, "claude", ClaudeTargetNames.Windows, null);
        var resolution = ClaudeWindowsPathResolver.Resolve(WindowsInstall, seam.Value);

        return resolution.Resolved
            ? new(
                Name: ClaudeTargetNames.Windows,
                Runner: "claude",
                Shell: ClaudeTargetNames.Windows,
                Configured: seam.Value,
                ConfiguredSource: seam.SourceName,
                ResolvedPath: resolution.ExePath,
                Version: resolution.Version,
                ExeSource: resolution.Source,
                Status: "ok",
                Code: null,
                Detail: $"{"exe"} '{resolution.ExePath}' ({resolution.Origin})")
            : new(
                Name: ClaudeTargetNames.Windows,
                Runner: "claude",
                Shell: ClaudeTargetNames.Windows,
                Configured: seam.Value,
                ConfiguredSource: seam.SourceName,
                ResolvedPath: null,
                Version: null,
                ExeSource: null,
                Status: "broken",
                Code: UnresolvedCode,
                Detail: resolution.Failure)
            { Params = UnresolvedParams(resolution) };
    }

    internal static IReadOnlyDictionary<string, object> UnresolvedParams(ClaudePathResolution resolution)
    {
        var coded = resolution.FailureCoded;
        var props = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["reason"] = resolution.Failure,
            ["reasonCode"] = coded.Code,
        };

        // The machine's own half, forwarded by name so a key the machine adds
        // later cannot be silently dropped here.
        foreach (var key in ClaudeExeFailureCodes.Union)
        {
            props[key] = coded.Params.TryGetValue(key, out var value) ? value : null;
        }

        return props;
    }

    ClaudeTargetReading Shell(string name, string where)
    {
        var resolved = LaunchDefaults.WslClaudePath(options.Value, paths);
        var value = resolved.Value;
        return value is null
            ? new(
                name, "claude", ClaudeTargetNames.Wsl,
                Configured: null, ConfiguredSource: resolved.SourceName,
                ResolvedPath: null, Version: null, ExeSource: null,
                Status: "broken",
                Code: UnsetCode,
                Detail: Text(
                    "dispatch.claude.target.unset",
                    ("runner", "claude"), ("shell", "wsl"),
                    ("key", "Conductor:Runner:ClaudePath")))
              {
                  Params = ErrorParams.Of([])
              }
            : new(
                Name: name, Runner: "claude", Shell: ClaudeTargetNames.Wsl,
                Configured: value,
                ConfiguredSource: resolved.SourceName,
                ResolvedPath: value,
                Version: null,
                ExeSource: ClaudeExeSources.Of(resolved.Source),
                Status: "unmeasured",
                Code: null,
                Detail: Text("dispatch.claude.target.unmeasured", ("where", where)));
    }

    static string Normalize(string target)
    {
        var lowered = target?.Trim().ToLowerInvariant();
        return lowered is ClaudeTargetNames.Windows or ClaudeTargetNames.Wsl
            ? lowered
            : null;
    }
}
