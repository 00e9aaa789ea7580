/*
 * Adds a RunAsync overload whose token parameter is named ct; it forwards to the interface method
 * and leaves both line callbacks at their declared defaults.
 */
namespace PriroTec.Conductor.Dispatch.Process;

/// <summary>RunAsync'i iptal belirteci <c>ct:</c> adiyla cagiran govdeler icin.</summary>
public static class ProcessRunnerExtensions
{
    public static Task<ProcessResult> RunAsync(this IProcessRunner runner, string fileName, IReadOnlyList<string> arguments,
        string? workingDirectory = null, IReadOnlyDictionary<string, string>? environment = null, CancellationToken ct = default)
        => runner.RunAsync(fileName, arguments, workingDirectory, environment, cancellationToken: ct);
}
