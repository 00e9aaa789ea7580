namespace PriroTec.Conductor.Dispatch.LaneLocks;

/// <summary>
/// One package's lane‑lock outcome. Identity fields are always present; the rest are Null
/// while the lock is still running.
/// </summary>
public sealed record LaneLockPackageResult(string Package,
                       string LockPath,
                       string Outcome,
                       string? HashBefore = null,
                       string? HashAfter = null,
                       bool Created = false,
                       bool Changed = false,
                       string? Class = null,
                       string? NpmCode = null,
                       string? Failure = null,
                       long? GenerateMs = null,
                       LaneLockInstall? Install = null);
