namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Ⓕ1 — phase çözüm defteri kaydı.
/// </summary>
public sealed record PhaseResolution(
    string Project,
    int TaskNumber,
    int ResolutionPhase,
    int OriginalPhase,
    string OriginalCommit,
    string BaseCommit,
    string WorktreePath,
    IReadOnlyList<string> ConflictedFiles,
    DateTimeOffset AppliedAt,
    string? CarriedCommit = null,
    DateTimeOffset? CarriedAt = null)
{
    /// <summary>Kapanmış mı: carry komiti defterde varsa evet.</summary>
    public bool Carried => CarriedCommit is not null;
}
