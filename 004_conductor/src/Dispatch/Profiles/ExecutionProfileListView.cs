namespace PriroTec.Conductor.Dispatch.Profiles;


/// <summary>Human/JSON listing of provider profiles with its available vocabulary.</summary>
public sealed record ExecutionProfileListView(
    IReadOnlyList<ExecutionProfile> Profiles,
    string DefaultProfile,
    ExecutionProfileVocabularyView Vocabulary);
