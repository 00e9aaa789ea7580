namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>The details of one drive of the agent: context sizes, timing, tool use and how the run ended.</summary>
public sealed record DriveabilityDetail(
    long ProbeContext,
    long DeclaredContext,
    long MaxOutput,
    double Seconds,
    int ToolCalls,
    bool WroteArtifact,
    bool TemplateRejected,
    bool EndedInError,
    bool TimedOut,
    string TerminalReason,
    int ExitCode,
    string Reason,
    string ResultMessage);
