/*
 * Describes which part of the repository a turn may write: the whole repo, a write region, a cone
 * of paths, or a set of changed paths. WholeRepo and Unregistered both cover everything;
 * Unregistered also carries a key shown in its description. Of takes the region's include paths as
 * its paths. Excludes defers to the region and is false when there is none.
 */
using System.Linq;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

internal sealed record TurnScope(
    TurnScopeKind Kind,
    System.Collections.Generic.IReadOnlyList<string> Paths,
    string? UnregisteredKey = null,
    WorktreeWriteRegion? Region = null)
{
    public static TurnScope WholeRepo { get; } = new(TurnScopeKind.WholeRepo, []);

    public static TurnScope Unregistered(string key)
        => new(TurnScopeKind.WholeRepo, [], key);

    public static TurnScope Of(WorktreeWriteRegion region)
        => new(TurnScopeKind.Region, region.Include, null, region);
    public bool Excludes(string path) => Region?.Excludes(path) ?? false;

    /// <summary>
    /// Any kind other than Cone, Region or Changes falls to the whole-repo text, chosen by whether
    /// a key is present.
    /// </summary>
    public string Describe()
        => Kind switch
        {
            TurnScopeKind.Cone => ConductorMessages.Text("turn.scope.describe#cone",
                ("paths", string.Join(", ", Paths.Select(RepoPaths.Relative)))),
            TurnScopeKind.Region => ConductorMessages.Text("turn.scope.describe#region",
                ("region", Region!.Describe())),
            TurnScopeKind.Changes when Paths.Count > 0 => ConductorMessages.Text("turn.scope.describe#changes",
                ("count", Paths.Count)),
            TurnScopeKind.Changes => ConductorMessages.Text("turn.scope.describe#changes.empty"),
            _ => UnregisteredKey is null
                ? ConductorMessages.Text("turn.scope.describe#whole.repo")
                : ConductorMessages.Text("turn.scope.describe#whole.repo.unregistered", ("key", UnregisteredKey)),
        };
}
