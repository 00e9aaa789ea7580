namespace PriroTec.Conductor.Dispatch;

/// <summary>Degisiklik kapisinin ayarlari; bos AllowedPaths kapsam denetimi yapmaz.</summary>
public sealed record ChangeGateOptions(
    IReadOnlyList<string>? AllowedPaths,
    int? MaxNetDeletions,
    bool RequireChanges,
    bool ScopeIsContract,
    IReadOnlyList<string>? ExcludedPaths = null);
