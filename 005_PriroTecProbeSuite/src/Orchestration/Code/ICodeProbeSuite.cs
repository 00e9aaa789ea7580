namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Kod gorevi enstrumani: tabani pinler, calisma alanini kurar, gorevi kosar ve birakir.</summary>
public interface ICodeProbeSuite
{
    Task<string?> ResolveBaselineShaAsync(CodeProbeOptions options, CancellationToken ct = default);

    Task<CodeWorkspace> PrepareAsync(CodeTaskScenario scenario, CodeTask task, CodeProbeOptions options, int repeat = 1, CancellationToken ct = default);

    Task<CodeProbeRunResult> RunTaskAsync(string modelKey, CodeTaskScenario scenario, CodeTask task, CodeWorkspace workspace,
        CodeProbeOptions options, int repeat = 1, CancellationToken ct = default);

    Task ReleaseAsync(CodeWorkspace workspace, CodeProbeOptions options, CancellationToken ct = default);
}
