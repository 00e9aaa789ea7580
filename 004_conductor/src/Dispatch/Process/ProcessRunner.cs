using PriroTec.ChildProcess;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PriroTec.Conductor.Dispatch.Process;

/// <summary>
/// Runner for external CLI processes. Redirects stdout/stderr as UTF-8 and drains the two streams concurrently, so a
/// full buffer on one stream cannot leave the child process blocked on write.
///
/// Mechanics live in <see cref="ChildProcessRunner"/>. This class owns the Conductor-facing result shape and the seam
/// to the runner's observer: operator visible events are logged here, while the runner reports what happened without
/// depending on a logger.
///
/// The streamed stdout tail is capped so a long verbose run does not pin the whole transcript for the life of the
/// process.
/// </summary>
public sealed class ProcessRunner : IProcessRunner, IProcessInputRunner
{
    /// <summary>
    /// How long the runner waits for stdout and stderr to reach EOF once the child has exited. An orphan grandchild that
    /// inherited a pipe must not turn a finished turn into a hang; the process tree is killed and the drain is bounded.
    /// </summary>
    public static readonly TimeSpan DefaultDrainTimeout = ChildProcessOptions.DefaultDrainTimeout;

    /// <summary>
    /// Last stdout characters kept once a line callback is draining the stream.
    /// </summary>
    public const int StreamedStdoutTailChars = 262_144;

    // Child CLIs stream stdout and stderr as UTF-8 while the parent host process may resolve a legacy console code page,
    // so the streams are decoded as UTF-8 without a byte order mark.
    internal static readonly System.Text.Encoding ChildStreamEncoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private readonly ChildProcessRunner runner;

    public ProcessRunner() : this(logger: null) { }

    /// <param name="logger">
    /// Sink for operator visible diagnostics (a drain timeout, a failed process tree kill, a failing line sink). Logged
    /// as structured values.
    /// </param>
    public ProcessRunner(ILogger<ProcessRunner>? logger, TimeSpan? drainTimeout = null)
    {
        DrainTimeout = drainTimeout ?? DefaultDrainTimeout;
        var options = new ChildProcessOptions
        {
            DrainTimeout = DrainTimeout,
            StreamEncoding = ChildStreamEncoding,
            ReadUnstreamedRaw = true,
            StreamedStdoutTailChars = StreamedStdoutTailChars,
            StartFailedMessage = file => ConductorMessages.Text("dispatch.process.start.failed",
                new ReadOnlySpan<(string Key, object Value)>([("file", file)])),
            TrimmedHeader = count => ConductorMessages.Text("dispatch.process.output.trimmed",
                new ReadOnlySpan<(string Key, object Value)>([("count", count)])),
        };
        runner = new ChildProcessRunner(options, new LoggingObserver((ILogger?)logger ?? NullLogger.Instance));
    }

    /// <summary>How long stdout and stderr may take to close once the child has exited.</summary>
    public TimeSpan DrainTimeout { get; }

    public async Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments,
        string? workingDirectory = null, IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onOutputLine = null, Action<string>? onErrorLine = null,
        CancellationToken cancellationToken = default)
    {
        var result = await runner.RunAsync(fileName, arguments, workingDirectory, environment,
            onOutputLine, onErrorLine, standardInput: null, cancellationToken);
        return new ProcessResult(result.ExitCode, result.Stdout, result.Stderr);
    }

    public async Task<ProcessResult> RunWithInputAsync(string fileName, IReadOnlyList<string> arguments,
        string standardInput, CancellationToken cancellationToken)
    {
        var result = await runner.RunAsync(fileName, arguments, workingDirectory: null, environment: null,
            onStdoutLine: null, onStderrLine: null, standardInput, cancellationToken);
        return new ProcessResult(result.ExitCode, result.Stdout, result.Stderr);
    }

    /// <summary>
    /// Turns runner observations into structured log events.
    /// </summary>
    internal sealed class LoggingObserver(ILogger logger) : IChildProcessObserver
    {
        public void DrainTimedOut(string fileName, TimeSpan timeout) => logger.LogWarning(
            "{File} cikti ama akislar {Timeout} icinde kapanmadi (pipe'i tutan torun surec); surec agaci olduruluyor",
            fileName, timeout);

        public void DrainAbandoned(string fileName) => logger.LogWarning(
            "{File} akislari agac oldurmesinden sonra da kapanmadi; okunan kisim donuyor", fileName);

        public void KillFailed(string fileName, Exception exception) => logger.LogDebug(exception,
            "{File} surec agaci oldurulurken hata", fileName);

        public void SinkFailed(string fileName, Exception exception) => logger.LogWarning(exception,
            "{File} satir sink'i firlatti; akis bosaltilmaya devam ediyor", fileName);

        public void SinkFailedRepeatedly(string fileName, int count) => logger.LogWarning(
            "{File} satir sink'i toplam {Count} satirda firlatti", fileName, count);
    }
}
