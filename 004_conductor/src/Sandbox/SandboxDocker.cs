/*
 * Runs docker CLI commands for the sandbox, calling docker directly on Windows or through bash in
 * the runner command under WSL. It turns host paths into the form that side expects.
 */
using PriroTec.AgentCli;

using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Sandbox;

public sealed class SandboxDocker(IProcessRunner processRunner, IOptions<ConductorOptions> options)
{
    // WSL: shell out through the runner's bash (docker CLI behind it only accepts /mnt/c paths). Native Windows: docker
    // binary directly.
    public LaunchTarget Shell => options.Value.Sandbox.Shell;
    public string ShellName => Shell is LaunchTarget.Wsl ? "wsl" : "windows";

    public async Task<ProcessResult> RunAsync(IReadOnlyList<string> args, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source stops the process on either caller cancellation or the timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            // Each argument, "docker" included, is shell-quoted before joining.
            if (Shell is LaunchTarget.Wsl) return await processRunner.RunAsync(options.Value.Runner.Command, WslBridge.BashLc(string.Join(' ', args.Prepend("docker").Select(WslBridge.ShellQuote))), cancellationToken: cts.Token);
            else return await processRunner.RunAsync("docker", args, cancellationToken: cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException(ConductorMessages.Text("sandbox.docker.timeout", ("shell", ShellName), ("command", string.Join(' ', args.Take(2))), ("seconds", timeout.TotalSeconds.ToString("0")))); }
    }

    /// <summary>
    /// Natively the path is made absolute and uses forward slashes.
    /// </summary>
    public string HostPath(string windowsPath) => Shell is LaunchTarget.Wsl ? WslBridge.ToWslPath(windowsPath) : Path.GetFullPath(windowsPath).Replace('\\', '/');
}
