/*
 * Contract for running an executable with arguments and text fed to its standard input.
 */
namespace PriroTec.Conductor.Dispatch.Process;

public interface IProcessInputRunner
{
    Task<ProcessResult> RunWithInputAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string standardInput,
        CancellationToken cancellationToken);
}
