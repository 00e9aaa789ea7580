using System.Text;
using PriroTec.ChildProcess;

namespace PriroTec.ProbeSuite.Process;

/// <summary>
/// Production <see cref="IProcessRunner"/>. The shared ChildProcessRunner owns the
/// process handling; this adapter keeps ProbeSuite's public result shape.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    public static readonly TimeSpan DefaultDrainTimeout = ChildProcessOptions.DefaultDrainTimeout;

    // ProbeSuite captures output as UTF-8 without a byte order mark.  Keep
    // that in the shared adapter instead of inheriting its default.
    internal static readonly System.Text.Encoding ChildStreamEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    readonly ChildProcessRunner runner;

    public ProcessRunner(TimeSpan? drainTimeout = null)
    {
        runner = new ChildProcessRunner(new ChildProcessOptions
        {
            DrainTimeout = drainTimeout ?? DefaultDrainTimeout,
            StreamEncoding = ChildStreamEncoding
        });
    }

    /// <summary>The configured bounded drain timeout.</summary>
    public TimeSpan DrainTimeout => runner.Options.DrainTimeout;

    internal ChildProcessOptions Options => runner.Options;

    /// <inheritdoc />
    public async Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onStdoutLine = null,
        Action<string>? onStderrLine = null,
        CancellationToken cancellationToken = default,
        string? standardInput = null)
        => ToResult(await runner.RunAsync(
            fileName, arguments, workingDirectory, environment, onStdoutLine,
            onStderrLine, standardInput, cancellationToken));

    internal static ProcessResult ToResult(ChildProcessResult result)
        => new(result.ExitCode, result.Stdout, result.Stderr)
        {
            DrainTimedOut = result.DrainTimedOut,
            SinkFailures = result.SinkFailures
        };
}
