namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>One question put to every setting: its identifier and the
/// prompt text.</summary>
public sealed record EffortQuestion(string Id, string Prompt);
