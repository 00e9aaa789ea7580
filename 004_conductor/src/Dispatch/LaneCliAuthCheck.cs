/*
 * Resolves a lane's effective launch settings from shared launch defaults and the lane
 * configuration, then runs the Claude auth probe against that launch and returns both together.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Read-only lane CLI auth probe (<c>aii-20260662</c> §4): resolve the lane's effective launch, run the probe, return both.</summary>
public sealed class LaneCliAuthCheck
{
    private readonly IOptions<ConductorOptions> options;
    private readonly IMachineSettingsStore machine;
    private readonly IRunnerPathStore runnerPaths;
    private readonly ClaudeAuthProbe authProbe;

    public LaneCliAuthCheck(IOptions<ConductorOptions> options, IMachineSettingsStore machine, IRunnerPathStore runnerPaths, ClaudeAuthProbe authProbe)
    {
        this.options = options;
        this.machine = machine;
        this.runnerPaths = runnerPaths;
        this.authProbe = authProbe;
    }

    /// <summary>
    /// Reads options.Value at each call, combined with machine settings and runner paths;
    /// ProbeAsync takes the result as a parameter, so one set of defaults can serve several lane
    /// probes.
    /// </summary>
    public LaunchDefaults Defaults() => LaunchDefaults.Of(options.Value, machine, runnerPaths);

    public async Task<(LaneLaunch Launch, AuthProbeResult Result)> ProbeAsync(LaunchDefaults defaults, LanesConfig lanes, string project, string lane, CancellationToken cancellationToken)
    {
        var launch = LaneLaunchResolver.Resolve(defaults, lanes, project, lane);
        var result = await authProbe.ProbeAsync(launch, cancellationToken);
        // Returning the resolved launch with the result lets callers tell which settings the probe
        // actually used.
        return (launch, result);
    }
}
