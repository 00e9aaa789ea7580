using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PriroTec.ChildProcess;

/// <summary>
/// Runs an external process surface-independently, in line with the process lifecycle.
/// </summary>
/// <remarks>
/// Start, write stdin, capture both streams line by line, timeout + tree-kill + bounded wait;
/// do not wait indefinitely for pump end on a grandchild inheriting a handle.
///
/// <para><b>Deadlock safety:</b> Stdin is written while the pumps already run; if the child stops
/// reading stdin because its stdout pipe is full, the pumps keep draining it.
/// Stdout/stderr are pumped at the same time as stdin is written.</para>
///
/// <para><b>Process tree:</b> A tool run may have a child too; on cancel/timeout the entire tree
/// should be closed, so <c>Kill(entireProcessTree: true)</c> is used — otherwise a spawned child
/// would stay orphaned.</para>
///
/// <para><b>Killed children may leave pumps:</b> If the process has been killed but a grandchild
/// has the stdout/stderr pipe handle and pump EOF is not received, the await will not hang
/// forever; a bounded wait (<see cref="ChildProcessOptions.DrainTimeout"/>) is made and the method
/// is left. Output drained in the meantime is preserved.</para>
/// </remarks>
public sealed class ChildProcessRunner
{
    private static readonly IChildProcessObserver Silent = new SilentObserver();
    private static readonly UTF8Encoding InputEncoding = new(encoderShouldEmitUTF8Identifier: false);
    private readonly IChildProcessObserver observer;

    /// <param name="options">Tool behavior. <see langword="null"/> — defaults.</param>
    /// <param name="observer">Swallowed-problem sink. <see langword="null"/> — silent.</param>
    public ChildProcessRunner(ChildProcessOptions? options = null, IChildProcessObserver? observer = null)
    {
        this.observer = observer ?? Silent;
        Options = options ?? new ChildProcessOptions();
    }

    /// <summary>The runner's tool behavior.</summary>
    public ChildProcessOptions Options
    {
        get;
    }

    /// <summary>
    /// Start the process and collect both streams' outputs. Returns when the process has terminated
    /// (or the drain wait has run out, see <see cref="ChildProcessResult.DrainTimedOut"/>).
    /// </summary>
    /// <param name="onStdoutLine">
    /// Stdout line callback. Every line is also kept in the result's stdout; when this callback is
    /// set, <see cref="ChildProcessOptions.StreamedStdoutTailChars"/> bounds that copy.
    /// </param>
    /// <param name="onStderrLine">Stderr line callback.</param>
    /// <param name="standardInput">Written in the background as UTF-8 without BOM.</param>
    /// <exception cref="OperationCanceledException">
    /// On cancel, the tree has been closed and this is raised.
    /// </exception>
    public async Task<ChildProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onStdoutLine = null,
        Action<string>? onStderrLine = null,
        string? standardInput = null,
        CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (standardInput is not null)
        {
            startInfo.RedirectStandardInput = true;
            startInfo.StandardInputEncoding = InputEncoding;
        }

        var encoding = Options.StreamEncoding;
        if (encoding is not null)
        {
            startInfo.StandardOutputEncoding = encoding;
            startInfo.StandardErrorEncoding = encoding;
        }

        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory;
        }

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (environment is not null)
        {
            foreach (var (key, value) in environment)
            {
                startInfo.Environment[key] = value;
            }
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(Options.StartFailedMessage(fileName));

        // Stdout/stderr are pumped concurrently. The stdout tail bound only applies when stdout
        // lines are streamed to a callback; stderr is always kept whole.
        var stdout = new OutputBuffer(
            onStdoutLine is null ? null : Options.StreamedStdoutTailChars,
            Options.TrimmedHeader);
        var stderr = new OutputBuffer(null, Options.TrimmedHeader);
        Task[] pumps =
        [
            Pump(process.StandardOutput, stdout, onStdoutLine, fileName, cancellationToken),
            Pump(process.StandardError, stderr, onStderrLine, fileName, cancellationToken),
        ];
        var drain = Task.WhenAll(pumps);

        try
        {
            if (standardInput is not null)
            {
                await WriteInputAsync(process.StandardInput, standardInput).WaitAsync(cancellationToken);
            }

            await process.WaitForExitAsync(cancellationToken);
            var drainTimedOut = await AwaitDrainAsync(process, drain, fileName, cancellationToken);

            return new ChildProcessResult(process.ExitCode, stdout.Snapshot(), stderr.Snapshot(), drainTimedOut,
                stdout.SinkFailures + stderr.SinkFailures);
        }
        catch (OperationCanceledException)
        {
            // Cancel/timeout of the caller: close the whole tree as well.
            KillTree(process, fileName);
            throw;
        }
    }

    private static async Task WriteInputAsync(StreamWriter stdin, string input)
    {
        try
        {
            await using (stdin)
            {
                await stdin.WriteAsync(input);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // The child may end before reading stdin (eg broken pipe) — ignore.
        }
    }

    // Waits for the pump tasks. If they finish in time, returns false; otherwise kills the tree,
    // waits once more and returns true (DrainTimedOut).
    private async Task<bool> AwaitDrainAsync(Process process, Task drain, string fileName, CancellationToken ct)
    {
        try
        {
            await drain.WaitAsync(Options.DrainTimeout, ct);
            return false;
        }
        catch (TimeoutException)
        {
            observer.DrainTimedOut(fileName, Options.DrainTimeout);
        }

        KillTree(process, fileName);

        try
        {
            await drain.WaitAsync(Options.DrainTimeout, ct);
        }
        catch (TimeoutException)
        {
            observer.DrainAbandoned(fileName);
        }

        return true;
    }

    // Possibly already exited / no permission / not supported: don't break the run — but this is
    // not a silent swallow either; the observer is told that the process may linger.
    private void KillTree(Process process, string fileName)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or Win32Exception or AggregateException or NotSupportedException)
        {
            observer.KillFailed(fileName, exception);
        }
    }

    // Without a line callback and with raw reading enabled, the stream is read in chunks;
    // otherwise it is read line by line.
    private Task Pump(
        StreamReader reader,
        OutputBuffer sink,
        Action<string>? onLine,
        string fileName,
        CancellationToken ct) =>
        onLine is null && Options.ReadUnstreamedRaw
            ? PumpRawAsync(reader, sink, ct)
            : PumpLinesAsync(reader, sink, onLine, fileName, ct);

    // Raw reading: chunks go to the sink as they arrive, without looking for line ends.
    private static async Task PumpRawAsync(StreamReader reader, OutputBuffer sink, CancellationToken ct)
    {
        var buffer = new char[4096];
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            sink.Append(buffer, count);
        }
    }

    // The reading continues until EOF even if the line callback fails, so the child is never left
    // blocked on a full pipe.
    private async Task PumpLinesAsync(
        StreamReader reader,
        OutputBuffer sink,
        Action<string>? onLine,
        string fileName,
        CancellationToken ct)
    {
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is not null)
        {
            sink.AppendLine(line);
            if (onLine is not null)
            {
                try
                {
                    onLine(line);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // The pump still drains (the child must not stay blocked on a broken callback);
                    // the first failure per stream reaches the observer so callers can surface it.
                    if (sink.SinkFailures++ == 0)
                    {
                        observer.SinkFailed(fileName, exception);
                    }
                }
            }
        }

        // A callback that failed on many lines gets one summary at EOF instead of one report per line.
        if (sink.SinkFailures > 1)
        {
            observer.SinkFailedRepeatedly(fileName, sink.SinkFailures);
        }
    }

    /// <summary>
    /// Collected output of one stream: a snapshot of the current text can be taken at any time via
    /// <see cref="Snapshot"/>.
    /// </summary>
    private sealed class OutputBuffer
    {
        private readonly int? tailChars;
        private readonly Func<long, string> trimmedHeader;
        private readonly StringBuilder text;
        private long dropped;

        public OutputBuffer(int? tailChars, Func<long, string> trimmedHeader)
        {
            this.tailChars = tailChars;
            this.trimmedHeader = trimmedHeader;
            text = new StringBuilder();
        }

        /// <summary>Failed line-callback attempts for this stream (see pump).</summary>
        public int SinkFailures
        {
            get;
            set;
        }

        // The buffer is bounded (tail) if the tail is set; trimming copies, so it is only applied
        // once the text grows beyond twice the tail size. Appends and snapshots are locked.
        public void Append(char[] buffer, int count)
        {
            lock (text)
            {
                text.Append(buffer, 0, count);
                Trim();
            }
        }

        public void AppendLine(string line)
        {
            lock (text)
            {
                text.AppendLine(line);
                Trim();
            }
        }

        public string Snapshot()
        {
            lock (text)
            {
                // A single header is put above the kept tail when something was dropped; otherwise
                // the text is returned as is.
                return dropped == 0
                    ? text.ToString()
                    : trimmedHeader(dropped) + Environment.NewLine + text;
            }
        }

        private void Trim()
        {
            if (tailChars is not { } tail || text.Length <= tail * 2)
            {
                return;
            }

            var excess = text.Length - tail;
            text.Remove(0, excess);
            dropped += excess;
        }
    }

    private sealed class SilentObserver : IChildProcessObserver;
}
