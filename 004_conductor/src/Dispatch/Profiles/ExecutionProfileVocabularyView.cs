namespace PriroTec.Conductor.Dispatch.Profiles;


/// <summary>Launchable Dispatch vocabulary as the public intent names.</summary>
public sealed record ExecutionProfileVocabularyView(
    IReadOnlyList<string> Catalogs,
    IReadOnlyList<string> TurnLaunchable,
    IReadOnlyList<string> Surfaces,
    IReadOnlyList<string> Efforts,
    IReadOnlyList<LocalEffortOptions> LocalEfforts);
