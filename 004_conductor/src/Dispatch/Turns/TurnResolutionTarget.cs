namespace PriroTec.Conductor.Dispatch.Turns;

// Cozum turunun hedefi: ORIJINAL faz ve komiti, deponun yolu, kayitli cozum; Apply uygulanacak mi.
public sealed record TurnResolutionTarget(int OriginalPhase, string OriginalCommit, string RepoPath,
    PhaseResolution? Existing, bool Apply)
{
    // Kayitli cozum bu agacta cakismali dosya biraktiysa agac korunur (yenilenmez, sifirlanmaz).
    public bool KeepsTree(string worktreePath) =>
        Existing is { Carried: false, ConflictedFiles.Count: > 0 } existing
        && string.Equals(existing.WorktreePath, worktreePath, StringComparison.OrdinalIgnoreCase);
}
