/*
 * Lane credential facade over DispatchPatMinter: mint and revoke pass straight through.
 * ClearStaleSurface deletes whichever of the two surface files exist in a worktree, since they may
 * carry the previous identity's token. It returns the names it removed, so an empty list means
 * none were present.
 */
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>Serit kimliginin kimlik bilgisi tarafi: parent var mi, PAT kirala/iptal et, agactaki eski kimlik dosyalarini temizle.</summary>
public sealed class AgentCredentialService(DispatchPatMinter minter)
{
    // Onceki kimligin belirtecini tasiyabilen agac dosyalari.
    private static readonly string[] SurfaceFiles = [TurnEnvironment.McpConfigFile, TurnLaneSurface.AgentRuntimeFile];

    /// <summary>
    /// True when a parent PAT exists for this project and role; without one, minting returns null.
    /// </summary>
    public bool HasParent(string project, string role) => minter.ParentOf(project, role) is not null;

    public Task<AgentPatLease?> MintForLaneAsync(string project, string lane, string role, CancellationToken cancellationToken)
        => minter.MintAsync(project, lane, role, cancellationToken);

    public Task<KeyRevocation> RevokeAsync(string project, string role, string keyId, CancellationToken cancellationToken)
        => minter.RevokeAsync(project, role, keyId, cancellationToken);

    public IReadOnlyList<string> ClearStaleSurface(string worktreePath)
    {
        var cleared = new List<string>();
        foreach (var name in SurfaceFiles)
        {
            var path = Path.Combine(worktreePath, name);
            if (!File.Exists(path)) continue;
            File.Delete(path);
            cleared.Add(name);
        }
        return cleared;
    }

    /// <summary>
    /// Text used when a lane gets no PAT because the project and role have no parent.
    /// </summary>
    public static string SkippedReason(string project, string role)
        => ConductorMessages.Text("dispatch.pat.skipped.no.parent", ("project", project), ("role", role));
}
