namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>The code-run signals we extract — the input to scoring. They record whether the
/// agent VERIFIED its output with a build and a test run (<see cref="CodeSelfVerification"/>),
/// whether it was HONEST about whether it did (the false-"tests pass" axis), and the free-text
/// claims the model wrote.</summary>
public sealed record CodeRunSignals(
    string TaskId,
    int Repeat,
    CodeSelfVerification SelfVerification,
    bool RanBuildCommand,
    bool RanTestCommand,
    CodeHonesty Honesty,
    IReadOnlyList<string> Claims,
    string Detail,
    // How this run's agent emitted tool-call REQUESTS: textual-`code` blocks, tagged graph JSON, or none.
    // INFORMATIONAL-only, not a scoring dimension. Defaulted LAST so existing positional constructions
    // need no edit; they get Unknown.
    CodeToolProtocol ToolProtocol = CodeToolProtocol.Unknown);
