using System;
using System.Collections.Generic;

namespace PriroTec.Conductor.Settings;

/// <summary>One requested work folder, exactly as a caller proposed it. Nothing here is
/// trusted: the values are checked before anything is applied.</summary>
/// <param name="Path">The folder to set up.</param>
/// <param name="Editor">Which assistant to write for.</param>
/// <param name="Projects">Project names.</param>
/// <param name="Role">The codebase area.</param>
/// <param name="Surfaces">The tools this folder reaches.</param>
/// <param name="CoordinatorMcp">Whether to load the coordinating plugin.</param>
/// <param name="PatLifetimeSeconds">How long a minted key lives.</param>
/// <param name="SelectedScopes">The role scopes the operator granted for this folder.</param>
public sealed record WorkFolderInput(string Path, string Editor, IReadOnlyList<string> Projects, string Role, IReadOnlyList<string> Surfaces, bool CoordinatorMcp, int PatLifetimeSeconds, IReadOnlyList<string> SelectedScopes);

/// <summary>A work folder as read back from the store.</summary>
/// <param name="UpdatedAt">When this row was last changed.</param>
/// <param name="CoordinatorWrittenAt">When a write last landed for this folder. Null until
/// something has been applied.</param>
/// <param name="KeyMintedAt">When the key was minted.</param>
public sealed record WorkFolder(
    int Id,
    string Path,
    string Editor,
    IReadOnlyList<string> Projects,
    string Role,
    IReadOnlyList<string> Surfaces,
    bool CoordinatorMcp,
    int PatLifetimeSeconds,
    IReadOnlyList<string> SelectedScopes,
    string? KeyId,
    DateTimeOffset? KeyExpiresAt,
    int? KeyRequestedLifetimeSeconds,
    DateTimeOffset? AppliedAt,
    string? ApplyOutcome,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? CoordinatorWrittenAt = null,
    DateTimeOffset? KeyMintedAt = null)
{
    /// <summary>True when this folder is set up for the desktop assistant.</summary>
    public bool IsDesktop => string.Equals(Editor, "claude-desktop", StringComparison.Ordinal);

    /// <summary>The tool-availability argument, derived from <see cref="Surfaces"/> so the
    /// argument and the list cannot drift apart.</summary>
    public string SurfaceArgument => string.Join(",", Surfaces);
}

/// <summary>Outcome of a single save. <see cref="DuplicateOf"/> or <see cref="Missing"/> is
/// carried when the write was refused.</summary>
public sealed record WorkFolderWrite(WorkFolder? Saved, int? DuplicateOf, bool Missing);
