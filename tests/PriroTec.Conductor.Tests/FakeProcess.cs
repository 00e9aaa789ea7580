/*
 * Process runner stub for tests; only the file name and the arguments reach the answer function.
 */
using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Tests;

// Komut adi ve argumanlara gore testin verdigi sonucu donen surec kosucusu
internal sealed class FakeProcess(Func<string, IReadOnlyList<string>, ProcessResult> answer) : IProcessRunner
{
    /// <summary>
    /// Working directory, environment, line callbacks and cancellation are ignored, and no output
    /// lines are sent to the callbacks.
    /// </summary>
    public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null, Action<string>? onOutputLine = null,
        Action<string>? onErrorLine = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(answer(fileName, arguments));
}
