using PriroTec.AgentCli;

namespace PriroTec.ProbeSuite.Process;

/// <summary>
/// Extension helpers that execute <see cref="ClaudePrintCommand"/> plans as
/// argv processes. No agent semantics, no retry and no outcome classification.
/// </summary>
public static class ClaudePrintCommandRunner
{
    /// <summary>
    /// Execute a <see cref="ClaudePrintCommand"/> via the process runner,
    /// passing its file name, argv, working directory, environment and
    /// standard input through unchanged.
    /// </summary>
    public static Task<ProcessResult> RunPrintAsync(
        this IProcessRunner runner,
        ClaudePrintCommand command,
        Action<string>? onStdoutLine,
        Action<string>? onStderrLine,
        CancellationToken cancellationToken)
    {
        return runner.RunAsync(command.FileName, command.Arguments,
            command.WorkingDirectory, command.Environment,
            onStdoutLine, onStderrLine, cancellationToken,
            command.StandardInput);
    }
}
