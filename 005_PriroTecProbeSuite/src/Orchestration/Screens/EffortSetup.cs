namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>The settings a test was run with.</summary>
public sealed record EffortSetup(
    long ProbeContext,
    int MaxTokens,
    string Endpoint,
    int Repeats,
    int RequestTimeoutSeconds,
    long MinFreeMemoryMib,
    IReadOnlyList<string> Questions,
    IReadOnlyList<string> Efforts);
