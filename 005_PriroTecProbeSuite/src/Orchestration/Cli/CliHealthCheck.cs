using System.Diagnostics;
using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// claude'u kisa bir print kosumuyla baslatir ve <c>system/init</c> olayini bekler: sinir icinde gelirse
/// saglikli (surec kesilir); surec once cikarsa ya da sinir dolarsa ya da hic baslamazsa kirmizi.
/// </summary>
public sealed class CliHealthCheck(IProcessRunner runner) : ICliHealthCheck
{
    public static TimeSpan DefaultInitTimeout { get; } = TimeSpan.FromSeconds(60);

    public async Task<CliHealthResult> RunAsync(CliHealthOptions options, CancellationToken ct = default)
    {
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!options.Frontier && !string.IsNullOrWhiteSpace(options.BaseUrl)) env["ANTHROPIC_BASE_URL"] = options.BaseUrl;
        if (!options.Frontier && !string.IsNullOrWhiteSpace(options.AuthToken)) env["ANTHROPIC_AUTH_TOKEN"] = options.AuthToken;
        var workDir = Directory.CreateTempSubdirectory("probe-cli-health").FullName;
        var command = ClaudeCliCommand.BuildPrint(options.Launcher, "ping", options.Frontier ? null : options.ModelKey,
            [], workDir, childEnvironment: env);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(options.InitTimeout);
        var sw = Stopwatch.StartNew();
        TimeSpan? init = null;
        try
        {
            var result = await runner.RunPrintAsync(command, line =>
            {
                if (init is null && ClaudeLocalCliSuite.ParseAmbientSurface(line) is not null) { init = sw.Elapsed; cts.Cancel(); }
            }, null, cts.Token);
            return init is { } at
                ? CliHealthResult.Healthy(at, options.InitTimeout)
                : CliHealthResult.Red(CliHealthFailure.ExitedBeforeInit, sw.Elapsed, options.InitTimeout, result.ExitCode, Tail(result.Stderr));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return init is { } at
                ? CliHealthResult.Healthy(at, options.InitTimeout)
                : CliHealthResult.Red(CliHealthFailure.InitTimeout, sw.Elapsed, options.InitTimeout, null, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return CliHealthResult.Red(CliHealthFailure.NotStarted, sw.Elapsed, options.InitTimeout, null, e.Message);
        }
        finally
        {
            try { Directory.Delete(workDir, true); } catch (IOException) { }
        }
    }

    private static string? Tail(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim()[^Math.Min(200, text.Trim().Length)..];
}
