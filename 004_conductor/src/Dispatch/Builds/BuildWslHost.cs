/*
 * Produces the bash scripts that run a build gate's tests inside WSL, and reads back their output.
 * ProbeScript runs first: it checks that the tree is reachable and that git resolves it, then
 * prints DotnetMarker followed by the first native dotnet it finds. DotnetFrom takes that path
 * from a green probe, so TestScript can exec it. Reason turns a run into its exit code and last
 * output lines.
 */
using System.Globalization;
using PriroTec.AgentCli;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

public static class BuildWslHost
{
    public const string DotnetMarker = "conductor-wsl-dotnet=";
    internal const string ScriptEnvironment = "export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 MSBUILDDISABLENODEREUSE=1 DOTNET_CLI_USE_MSBUILD_SERVER=0 UseSharedCompilation=false";
    public const int TreeUnresolvedExit = 5;
    public const string HoldMarker = "conductor-wsl-hold";
    public const int ReasonLines = 3;

    public static string ProbeScript(string treePath)
    {
        var path = WslBridge.ShellQuote(WslBridge.ToWslPath(treePath));
        // Exit codes: 4 when the tree cannot be entered, TreeUnresolvedExit when git fails, 3 when
        // no dotnet is found. Empty candidates and paths under /mnt/ (Windows drives mounted in
        // WSL) are skipped, and the first executable candidate wins.
        return $"cd {path} || {{ echo \"conductor: tree is not visible in WSL: \"{path} >&2; exit 4; }}; "
            + $"g=$(git rev-parse --git-dir 2>&1) || {{ echo \"conductor: git does not resolve the tree in WSL: $g\" >&2; "
            + $"exit {TreeUnresolvedExit}; }}; "
            + "for c in \"$(command -v dotnet 2>/dev/null)\" \"${DOTNET_ROOT:+$DOTNET_ROOT/dotnet}\" "
            + "\"$HOME/.dotnet/dotnet\" /usr/share/dotnet/dotnet /usr/lib/dotnet/dotnet; do "
            + "case \"$c\" in ''|/mnt/*) continue;; esac; if [ -x \"$c\" ]; then "
            + $"echo \"{DotnetMarker}$c\"; exit 0; fi; done; "
            + "echo 'conductor: no native Linux dotnet (PATH, DOTNET_ROOT, ~/.dotnet, /usr/share/dotnet, "
            + "/usr/lib/dotnet; candidates under /mnt/ rejected)' >&2; exit 3";
    }

    // `exec`, so the wsl.exe process IS the sleep.
    public static string HoldScript(int seconds) =>
        "echo " + HoldMarker + "; exec sleep " + seconds.ToString(CultureInfo.InvariantCulture);

    public static (string Exit, string Reason) Reason(BuildGateRun run)
    {
        // NUL characters are stripped and blank lines dropped. For example, a tail of
        // "a\nb\n\nc\nd" gives "b | c | d", and a null exit code shows as the unmeasured text.
        var lines = run.OutputTail.Replace("\0", string.Empty, StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (
            run.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? ConductorMessages.Text("build.gate.run#part.unmeasured"),
            string.Join(" | ", lines.TakeLast(ReasonLines)));
    }

    public static string? DotnetFrom(BuildGateRun probe)
    {
        // Output from a failed probe is never searched, even if it contains the marker.
        if (!probe.Green) return null;
        foreach (var line in probe.OutputTail.Split('\n'))
        {
            var trimmed = line.Trim();
            // A line holding only the marker is skipped, so the result is never empty; the first
            // matching line wins.
            if (trimmed.StartsWith(DotnetMarker, StringComparison.Ordinal) && trimmed.Length > DotnetMarker.Length)
                return trimmed[DotnetMarker.Length..];
        }
        return null;
    }

    public static string TestScript(BuildStepSpec spec, string treePath, string resultsDir, string dotnet)
    {
        var resultsWsl = WslBridge.ToWslPath(resultsDir);
        var args = new string[]
        {
            "test", spec.Path.Replace('\\', '/'), "-c", "Release",
            "--logger", "trx", "--results-directory", resultsWsl
        }.Concat(MsBuildFileLog.WslArguments(resultsWsl)).ToArray();
        // Each argument is shell-quoted. exec replaces the shell with dotnet, so the run reports
        // dotnet's own exit code, and a failed cd exits with 4, as in the probe.
        return $"{ScriptEnvironment}; cd {WslBridge.ShellQuote(WslBridge.ToWslPath(treePath))} || exit 4; "
            + $"exec {WslBridge.ShellQuote(dotnet)} {string.Join(' ', args.Select(WslBridge.ShellQuote))}";
    }
}
