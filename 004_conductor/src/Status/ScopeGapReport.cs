namespace PriroTec.Conductor.Status;

/// <summary>Kapsam boşluğu denetiminin raporu: bulgular, öneriler, npm taramasının izi ve her kaydın matrisi.</summary>
public sealed record ScopeGapReport(IReadOnlyList<StatusInfo> Info, IReadOnlyList<ScopeSuggestion> Suggestions, StatusTrigger Npm, IReadOnlyList<ScopeRecordMatrix> Records);
