/*
 * Runs one sandboxed job and later cleans up after it. RunAsync gets the run-job script and
 * environment from the runtime kit, acquiring the kit when it is absent or refreshing it when it
 * is older than the configured age. It then starts the script with bash, inside WSL or natively,
 * and returns the process result with the image name and any kit warning. CleanupAsync finds the
 * job's containers by name and mount, then removes each run's containers and networks.
 * SandboxDocker supplies the shell choice, the host path and every docker call of the cleanup.
 */
using System.Collections.Concurrent;
using System.ComponentModel;

using PriroTec.AgentCli;

using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Sandbox;

public sealed class RunJobLauncher(AgentRuntimeKitService kit, SandboxDocker docker, IProcessRunner processes, IOptions<ConductorOptions> options) : ISandboxRunner
{
    private const string JobPrefix = "agent-runtime-job-";
    private const string ProxyPrefix = "agent-runtime-proxy-";

    public async Task<SandboxRun> RunAsync(SandboxRunSpec spec, CancellationToken cancellationToken)
    {
        var maxMinutes = options.Value.Sandbox.KitMaxAgeMinutes;
        // A KitMaxAgeMinutes of zero or less turns age checks off: maxAge is null, so the stale
        // refresh below never runs and acquisition gets no age.
        TimeSpan? maxAge = maxMinutes <= 0 ? null : TimeSpan.FromMinutes(maxMinutes);
        // The wait is at least one second, so a configured 0 or -5 becomes 1s.
        var wait = TimeSpan.FromSeconds(Math.Max(1, options.Value.Sandbox.KitPullWaitSeconds));
        string? kitWarning = null;
        // Set once an absent kit has been acquired, so the stale check below is skipped and one
        // run never acquires twice.
        var attempted = false;
        AgentRuntimeRunJob job;
        // Only the absent-kit code leads to acquisition; any other ConductorException, or a second
        // failure after acquiring, propagates.
        try { job = await kit.RequireRunJobAsync(spec.IdentityFile, cancellationToken); }
        catch (ConductorException exception) when (exception.Code == "sandbox.kit.absent")
        {
            attempted = true;
            var acquisition = await kit.AcquireIfDueAsync(maxAge, wait, cancellationToken);
            kitWarning = acquisition?.Warning;
            job = await kit.RequireRunJobAsync(spec.IdentityFile, cancellationToken);
        }
        if (!attempted && maxAge is { } threshold && kit.CheckDue(threshold)) (job, kitWarning) = await RefreshStaleKitAsync(job, spec, threshold, wait, cancellationToken);
        var image = job.Environment["AGENT_RUNTIME_IMAGE"];
        var jobDir = docker.HostPath(spec.JobDir);
        // JobId is added last, overriding any kit value under the same key.
        var variables = new Dictionary<string, string>(job.Environment, StringComparer.Ordinal) { ["AGENT_RUNTIME_JOB_ID"] = spec.JobId };
        if (docker.Shell is LaunchTarget.Wsl)
        {
            // In WSL the variables become quoted KEY=value prefixes on the bash command line, so
            // spaces or quotes in values stay literal.
            var environment = string.Join(' ', variables.Select(kv => kv.Key + "=" + WslBridge.ShellQuote(kv.Value)));
            var script = $"{environment} bash {WslBridge.ShellQuote(job.Script)} {WslBridge.ShellQuote(jobDir)}";
            var wslResult = await processes.RunAsync(options.Value.Runner.Command, WslBridge.BashLc(script), cancellationToken: cancellationToken);
            return new(wslResult, image, kitWarning);
        }
        // Natively the variables go in as the process environment, with the script and host job
        // dir as bash arguments.
        var result = await processes.RunAsync(options.Value.Sandbox.Bash, [job.Script, jobDir], environment: variables, cancellationToken: cancellationToken);
        return new(result, image, kitWarning);
    }

    /// <summary>
    /// Keeps the current job if acquisition fails. On a null acquisition it reloads the job with no
    /// warning. Otherwise it reuses the current job only when the acquired PinnedRef equals the
    /// current image, and reloads it when they differ.
    /// </summary>
    private async Task<(AgentRuntimeRunJob Job, string? Warning)> RefreshStaleKitAsync(AgentRuntimeRunJob current, SandboxRunSpec spec, TimeSpan maxAge, TimeSpan wait, CancellationToken cancellationToken)
    {
        AgentRuntimeKitAcquisition? acquisition;
        try
        {
            acquisition = await kit.AcquireIfDueAsync(maxAge, wait, cancellationToken);
        }
        catch (ConductorException error) // stale-but-usable beats fail-closed
        {
            return (current, ConductorMessages.Text("sandbox.kit.refresh.failed", ("code", error.Code), ("error", error.Message)));
        }
        if (acquisition is null) return (await kit.RequireRunJobAsync(spec.IdentityFile, cancellationToken), null);
        return (string.Equals(acquisition.Kit.PinnedRef, current.Environment["AGENT_RUNTIME_IMAGE"], StringComparison.Ordinal) ? current : await kit.RequireRunJobAsync(spec.IdentityFile, cancellationToken), acquisition.Warning);
    }

    /// <summary>
    /// Every docker call uses CancellationToken.None with QueryTimeout, so cleanup is not stopped
    /// by a cancelled caller.
    /// </summary>
    public async Task<SandboxCleanup> CleanupAsync(SandboxRunSpec spec)
    {
        try
        {
            var jobMarker = $"/sandbox-jobs/{spec.JobId}/";
            // For C:\keys\agent\id.pem the marker is "/agent/id.pem".
            var identityMarker = "/" + Path.GetFileName(Path.GetDirectoryName(spec.IdentityFile)) + "/" + Path.GetFileName(spec.IdentityFile);
            var jobFolder = Path.GetFileName(spec.JobDir);
            var discovered = await docker.RunAsync(["ps", "-a", "--filter", $"name={JobPrefix}{jobFolder}-", "--filter", $"name={ProxyPrefix}{jobFolder}-", "--format", "{{.Names}}"], AgentRuntimeKitService.QueryTimeout, CancellationToken.None);
            if (!discovered.Success) return new(false, ConductorMessages.Text("sandbox.cleanup.unmeasured#list", ("exitCode", discovered.ExitCode), ("output", FirstLine(discovered.Stderr))));
            var runIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var container in Lines(discovered.Stdout))
            {
                var inspected = await docker.RunAsync(["inspect", "--format", "{{range .Mounts}}{{.Source}}\n{{end}}", container], AgentRuntimeKitService.QueryTimeout, CancellationToken.None);
                // A failed inspect counts as no match. Appending "/" lets a source ending exactly
                // at the job id match the marker.
                var matched = inspected.Success && Lines(inspected.Stdout).Select(s => s.Replace('\\', '/')).Any(s => (s + "/").Contains(jobMarker, StringComparison.OrdinalIgnoreCase) || s.EndsWith(identityMarker, StringComparison.OrdinalIgnoreCase));
                if (!matched) continue;
                // The run id is the name minus its prefix: with job folder "abc",
                // "agent-runtime-job-abc-1" yields "abc-1". The set merges a run's job and proxy.
                runIds.Add(container.StartsWith(JobPrefix, StringComparison.Ordinal) ? container[JobPrefix.Length..] : container[ProxyPrefix.Length..]);
            }
            if (runIds.Count is 0) return new(true, ConductorMessages.Text("sandbox.cleanup.none"));
            foreach (var runId in runIds)
            {
                await docker.RunAsync(["rm", "-f", JobPrefix + runId, ProxyPrefix + runId], AgentRuntimeKitService.QueryTimeout, CancellationToken.None);
                await docker.RunAsync(["network", "rm", "agent-runtime-net-" + runId], AgentRuntimeKitService.QueryTimeout, CancellationToken.None);
                await docker.RunAsync(["network", "rm", "agent-runtime-egress-" + runId], AgentRuntimeKitService.QueryTimeout, CancellationToken.None);
            }
            return new(true, ConductorMessages.Text("sandbox.cleanup.removed", ("runIds", string.Join(", ", runIds))));
        }
        catch (Exception exception) when (exception is TimeoutException or Win32Exception or IOException or ConductorException) { return new(false, ConductorMessages.Text("sandbox.cleanup.unmeasured", ("error", SecretRedaction.Apply(exception.Message)))); }
    }

    /// <summary>
    /// Trimming drops a trailing \r from each line, and empty lines are removed.
    /// </summary>
    private static IEnumerable<string> Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Empty output falls back to a fixed message. Both paths are redacted.
    /// </summary>
    private static string FirstLine(string text) => SecretRedaction.Apply(Lines(text).FirstOrDefault() ?? ConductorMessages.Text("sandbox.output.none"));
}
