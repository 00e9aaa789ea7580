/*
 * Decides whether a sandbox caller's key may run, returning either a rejection or a state carrying
 * the key's known expiry. Lane callers are checked against turn bindings from a ledger resolved in
 * a fresh service scope, then against lane trees for the expiry. Work-folder callers are checked
 * against the folder record whose numeric id is the caller's address. Key ids match
 * case-sensitively and lane names ignore case.
 */
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Localization;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Sandbox;

/// <summary>The key state, read from the project's own stores.</summary>
public sealed class SandboxKeyStatus : ISandboxKeyStatus
{
  private readonly IServiceScopeFactory scopes;
  private readonly IWorkFolderStore folders;
  private readonly ILaneTreeStore laneTrees;

  public SandboxKeyStatus(IServiceScopeFactory scopes, IWorkFolderStore folders, ILaneTreeStore laneTrees)
  {
    this.scopes = scopes;
    this.folders = folders;
    this.laneTrees = laneTrees;
  }

  public SandboxKeyState Check(SandboxCaller caller)
  {
    return caller.Kind == SandboxCallerKind.Lane ? CheckLane(caller) : CheckWorkFolder(caller);
  }

  /// <summary>A lane's key holds only while a turn bound to it is open; a revoked binding refuses the run.</summary>
  private SandboxKeyState CheckLane(SandboxCaller caller)
  {
    using IServiceScope scope = scopes.CreateScope();
    // The ledger comes from a per-call scope that is disposed when the method returns.
    List<TurnKeyBinding> open = scope.ServiceProvider.GetRequiredService<ITurnLedger>().ListOpenTurnKeys()
      .Where(b => string.Equals(b.KeyId, caller.KeyId, StringComparison.Ordinal) && string.Equals(b.Lane, caller.Address, StringComparison.OrdinalIgnoreCase))
      .ToList();

    // Revocation is checked first, so any matching binding with a closed turn rejects, even when
    // another matching binding is open.
    if (open.Any(b => !b.TurnOpen))
      return SandboxKeyState.Reject(ConductorError.Conflict(
        "sandbox.job.key.revoked",
        ConductorMessages.Text("sandbox.job.key.revoked#marked", ("keyId", caller.KeyId))));
    // Past the revocation check every matching binding is open, so this rejects only when no
    // binding matched at all.
    if (!open.Any(b => b.TurnOpen))
      return SandboxKeyState.Reject(ConductorError.Conflict(
        "sandbox.job.turn.not.open",
        ConductorMessages.Text("sandbox.job.turn.not.open", ("lane", caller.Address), ("keyId", caller.KeyId))));

    IReadOnlyList<LaneTree> trees = laneTrees.List(caller.Project);
    // Takes the first non-null expiry among matching trees; if none has one, the run is still
    // admitted with a null expiry.
    DateTimeOffset? knownExpiry = trees
      .Where(t => string.Equals(t.KeyId, caller.KeyId, StringComparison.Ordinal) && string.Equals(t.Lane, caller.Address, StringComparison.OrdinalIgnoreCase))
      .Select(t => t.KeyExpiresAt)
      .FirstOrDefault(e => e is not null);
    return new SandboxKeyState(null, knownExpiry);
  }

  private SandboxKeyState CheckWorkFolder(SandboxCaller caller)
  {
    // A non-numeric address yields no folder and is rejected as unrecorded.
    WorkFolder? folder = int.TryParse(caller.Address, out int id) ? folders.Find(id) : null;
    if (folder is null || !string.Equals(folder.KeyId, caller.KeyId, StringComparison.Ordinal))
      return SandboxKeyState.Reject(ConductorError.Conflict(
        "sandbox.job.key.unrecorded",
        ConductorMessages.Text("sandbox.job.key.unrecorded#folder", ("folder", caller.Address), ("keyId", caller.KeyId))));
    return new SandboxKeyState(null, folder.KeyExpiresAt);
  }
}
