namespace PriroTec.Conductor.Dispatch.Profiles;


/// <summary>Human/JSON listing of routing rules.</summary>
public sealed record ExecutionProfileRuleListView(
    IReadOnlyList<ExecutionProfileRuleView> Rules);
