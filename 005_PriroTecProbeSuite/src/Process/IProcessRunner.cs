namespace PriroTec.ProbeSuite.Process;

/// <summary>Alt surec calistirici: argv ayri, satir satir cikti geri cagrilari, istege bagli stdin.</summary>
public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onStdoutLine = null,
        Action<string>? onStderrLine = null,
        CancellationToken cancellationToken = default,
        string? standardInput = null);
}
