namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// One record behind the CLI suites' green/red decisions. A healthy result carries the
/// time it took until init and the init timeout it was measured against. A red result
/// also names the failure, the elapsed time, the CLI's exit code when there was one, and
/// the error text.
public sealed record CliHealthResult(
    bool IsHealthy,
    CliHealthFailure? Failure,
    TimeSpan Elapsed,
    TimeSpan InitTimeout,
    int? ExitCode,
    string? Error)
{
    public static CliHealthResult Healthy(TimeSpan untilInit, TimeSpan initTimeout) =>
        new(true, null, untilInit, initTimeout, ExitCode: null, Error: null);

    public static CliHealthResult Red(
        CliHealthFailure failure,
        TimeSpan elapsed,
        TimeSpan initTimeout,
        int? exitCode,
        string? error) =>
        new(false, failure, elapsed, initTimeout, exitCode, error);
}
