using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Checks CLI health <b>BEFORE</b> a CLI probe starts — no probe is started against an unhealthy CLI.
/// </summary>
/// <remarks>Rejections are machine-branchable <see cref="CliHealthCodes"/> codes.</remarks>
public sealed class CliHealthGate
{
    private readonly ICliHealthCheck _check;
    private readonly TimeSpan _initTimeout;

    public CliHealthGate(ICliHealthCheck check, TimeSpan initTimeout)
    {
        _check = check;
        _initTimeout = initTimeout;
    }

    /// <summary>The gate's CLI init wait.</summary>
    public TimeSpan InitTimeout => _initTimeout;

    /// <summary>
    /// Runs the health check for the model on the target; throws a <see cref="ProbeRejection"/> when unhealthy.
    /// </summary>
    public async Task EnsureHealthyAsync(string modelKey, ProbeLocalTarget target, CancellationToken ct)
    {
        var result = await _check.RunAsync(new CliHealthOptions
        {
            ModelKey = modelKey,
            InitTimeout = _initTimeout,
            BaseUrl = target.CliBaseUrl,
            AuthToken = target.AuthToken,
            Launcher = target.Launcher
        }, ct);
        if (!result.IsHealthy)
            throw Rejection(result).ToException();
    }

    /// <summary>
    /// Maps an unhealthy result to a coded <see cref="ProbeRejection"/> with elapsed and timeout details.
    /// </summary>
    internal static ProbeRejection Rejection(CliHealthResult result)
    {
        var ms = (long)Math.Round(result.Elapsed.TotalMilliseconds);
        var timeoutSeconds = (long)Math.Round(result.InitTimeout.TotalSeconds);
        return result.Failure switch
        {
            CliHealthFailure.InitTimeout => ProbeRejection.Unavailable(
                CliHealthCodes.InitTimeout,
                Messages.ConductorMessages.Text(
                    "probe.cli.health.init.timeout",
                    ("elapsedMs", ms),
                    ("timeoutSeconds", timeoutSeconds)),
                new { elapsedMs = ms, timeoutSeconds }),
            CliHealthFailure.NotStarted => ProbeRejection.Unavailable(
                CliHealthCodes.NotStarted,
                Messages.ConductorMessages.Text(
                    "probe.cli.health.not.started",
                    ("error", result.Error!)),
                new { elapsedMs = ms, timeoutSeconds, error = result.Error }),
            CliHealthFailure.ExitedBeforeInit => ProbeRejection.Unavailable(
                CliHealthCodes.ExitedBeforeInit,
                Messages.ConductorMessages.Text(
                    "probe.cli.health.exited",
                    ("exitCode", result.ExitCode!),
                    ("elapsedMs", ms)),
                new { elapsedMs = ms, timeoutSeconds, exitCode = result.ExitCode }),
            _ => throw new InvalidOperationException($"kirmizi saglik sonucu sebepsiz: {result}")
        };
    }
}
