namespace PriroTec.ProbeSuite.Process;

/// <summary>
/// Result of a <see cref="IProcessRunner.RunAsync"/> invocation.
/// <para>
/// <see cref="DrainTimedOut"/> and <see cref="SinkFailures"/> carry
/// soft failures so a successful exit code can remain a truthful
/// classification signal while the incompleteness stays visible.
/// </para>
/// </summary>
/// <param name="ExitCode">Process exit code.</param>
/// <param name="Stdout">Full stdout, no trimming.</param>
/// <param name="Stderr">Full stderr, no trimming.</param>
public sealed record ProcessResult(
    int ExitCode,
    string Stdout,
    string Stderr)
{
    /// <summary>True if the process exited with code 0.</summary>
    public bool Success => ExitCode == 0;

    /// <summary>True when reading the child's output exceeded the drain timeout,
    /// so a tail may be missing.</summary>
    public bool DrainTimedOut { get; init; }

    /// <summary>Count of observer callback failures swallowed while streaming
    /// output lines (stdout + stderr).</summary>
    public int SinkFailures { get; init; }
}
