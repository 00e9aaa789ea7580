using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.AppState;
using PriroTec.Conductor.Runner;
using PriroTec.Conductor.Settings;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Persistence;

/// <summary>The operator-owned sources the settings migration reads from.</summary>
/// <param name="LanesJsonPath">The lanes.json path the migration reads lane settings from.</param>
/// <param name="RetiredRunnerTarget">The retired runner's representative lane.</param>
/// <param name="Registry">Load the registered identity project list.</param>
/// <param name="NormalizeRepoRoot">Resolve an identity folder's path through the shared repo-root normalizer.</param>
public sealed record OperatorSettingsSources(
    string LanesJsonPath,
    string RetiredRunnerTarget,
    Func<CancellationToken, Task<IdentityProjectList>> Registry,
    Func<string, CancellationToken, Task<RepoRootReading>> NormalizeRepoRoot);

/// <summary>A model/reasoning pair claimed by more than one migration source, and the lane it collides on.</summary>
/// <param name="Sources">The sources that claim the pair.</param>
public sealed record AxisCollision(string ModelKey, string Reasoning, IReadOnlyList<string> Sources, string Target)
{
    /// <summary>The operator-readable line: which pair, which sources, and the lane it lands on.</summary>
    public string Detail => $"{ModelKey} / {Reasoning}: [{string.Join(", ", Sources)}] -> {Target}";
}

/// <summary>What the axis migration decided: how many rows were migrated and which collisions were found.</summary>
public sealed record AxisMigrationReport(
    int RegisterRowsMigrated,
    int RunRowsMigrated,
    IReadOnlyList<AxisCollision> Collisions)
{
    public static readonly AxisMigrationReport Empty = new(0, 0, Array.Empty<AxisCollision>());

    /// <summary>Whether the migration applied, i.e. no collision was found.</summary>
    public bool Applied => Collisions.Count == 0;

    /// <summary>Whether any register or run row was migrated.</summary>
    public bool ChangedAnything => RegisterRowsMigrated > 0 || RunRowsMigrated > 0;

    /// <summary>Candidate pairs that were excluded from the migration.</summary>
    public IReadOnlyList<AxisCollision> Excluded { get; init; } = Array.Empty<AxisCollision>();
}
