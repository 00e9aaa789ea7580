/*
 * Contract for running an executable with arguments, an optional working directory and
 * environment, and optional callbacks for output and error lines.
 */
namespace PriroTec.Conductor.Dispatch.Process;

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onOutputLine = null,
        Action<string>? onErrorLine = null,
        CancellationToken cancellationToken = default);
}
