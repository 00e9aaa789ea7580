namespace PriroTec.Conductor.Status;

/// <summary>Kapsam duzenleme onizlemesi: bir yazma teklifinin diff'i, eksik alanlar, hata bilgisi ve uygulama engelleri. ClonePath/Branch/BaseCommit uygulayiciya gider. CanApply yalniz diff varsa ve engel yoksa dogrudur.</summary>
public sealed record ScopeEditPreview(
    string? Diff,
    IReadOnlyList<string> Missing,
    string? Error,
    string? ClonePath,
    string? Branch,
    string? BaseCommit,
    IReadOnlyList<ScopeApplyBlocker> Blockers,
    ScopeEditOutcome? Outcome = null,
    string? ErrorCode = null,
    IReadOnlyDictionary<string, object?>? ErrorParams = null,
    string? CommitTitle = null)
{
    public bool CanApply => Diff is not null && Blockers.Count == 0;
}
