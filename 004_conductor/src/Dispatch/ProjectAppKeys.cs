using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>The app keys the machine's clone area maps and the code-area registry name, with the sources that could not be read.</summary>
public sealed record ProjectAppKeys(IReadOnlySet<string> Keys, IReadOnlyList<string> Unread)
{
    /// <summary>The error code of a registry the refusal could not rest on &#x2014; the message names every unread source.</summary>
    public const string UnreadCode = "lane.proposal.app.keys.unread";

    /// <summary>The failure message: <see cref="UnreadCode"/> when
    /// <see cref="Unread"/> holds anything, <c>null</c> when everything was read in full.</summary>
    public string? Failure => Unread.Count == 0 ? null : ConductorMessages.Text(UnreadCode, ("sources", string.Join("; ", Unread)));

    /// <summary>
    /// The coded form of the failure, when the reader supplied one.
    /// </summary>
    public CodedError? Coded { get; init; }

    public CodedError? FailureCoded => Unread.Count == 0 ? null : Coded ?? CodedError.Of(UnreadCode, ("sources", Unread.ToArray()));

    /// <summary>Whether <see cref="Keys"/> names <paramref name="name"/>:
    /// <c>false</c> is an answer, <c>null</c> is no answer because some source was unread.</summary>
    public bool? Names(string name)
    {
        if (Keys.Contains(name.Trim()))
            return true;
        return Unread.Count == 0 ? false : null;
    }

    /// <summary>Collects the app keys of every clone area map and the registry's owners, case-insensitively.</summary>
    public static ProjectAppKeys Of(ProjectManifests clones, CodeAreaRegistryScopes registry)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var map in clones.AreaMaps)
        {
            keys.UnionWith(map.Areas.Apps);
            keys.UnionWith(map.Areas.LegacyKeys);
        }

        if (registry.Owners is { } owners)
            keys.UnionWith(owners.Select(o => o.App));

        string[] registryUnread = registry.Measured ? [] : ["registry (" + registry.Failure + ")"];
        return new ProjectAppKeys(keys, [.. clones.Unreadable, .. clones.AreasUnreadable, .. registryUnread]);
    }
}
