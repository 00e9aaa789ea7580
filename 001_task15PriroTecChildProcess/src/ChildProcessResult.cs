namespace PriroTec.ChildProcess;

/// <summary>
/// What the process returned.
/// </summary>
/// <param name="ExitCode">Process exit code.</param>
/// <param name="Stdout">Standard output (last portion if a stdout line callback and <see cref="ChildProcessOptions.StreamedStdoutTailChars"/> are set).</param>
/// <param name="Stderr">Standard error (full).</param>
/// <param name="DrainTimedOut">
/// The pumps were not finished on their own after the process exited (stuck on reading a grandchild
/// that had inherited the pipe); the forced kill was attempted, the output drained so far is kept.
/// </param>
/// <param name="SinkFailures">
/// Line-callback failures summed over both streams; normally zero.
/// </param>
public sealed record ChildProcessResult(int ExitCode, string Stdout, string Stderr, bool DrainTimedOut, int SinkFailures);
