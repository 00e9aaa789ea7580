using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>The text-layer resolver between a user-typed lane name and the runtime <c>lane_role</c>.</summary>
/// <remarks>
/// A user names a lane by its declared seat name; the lane map answers it with the runtime <c>lane_role</c>
/// the seat runs as (<see cref="LaneSeat.EffectiveRole"/>). A name the map does not resolve falls back to the
/// name itself.
/// </remarks>
public static class LaneRoleResolver
{
    /// <summary>The source stamp of a resolution the name map <b>mapped</b> &#x2014; the ordinary case.</summary>
    public const string MappedSource = "lane-map";

    /// <summary>The source stamp of a resolution that fell back to the passed name itself (<see cref="Resolve"/>).</summary>
    public const string IdentitySource = "identity";

    /// <summary>Resolves a user-typed lane name to the runtime <see cref="LaneRole"/>.</summary>
    /// <param name="lanes">The declared name map. <see langword="null"/> is treated as a map that holds no lane.</param>
    /// <param name="project">The selected project whose lanes the name resolves within.</param>
    /// <param name="lane">The user-typed lane name.</param>
    /// <returns>The resolved binding, stamped <see cref="MappedSource"/> on a map hit and <see cref="IdentitySource"/> otherwise.</returns>
    /// <exception cref="ConductorException">
    /// <c>lane.role.lane.required</c> when <paramref name="lane"/> is blank, and <c>lane.role.project.required</c>
    /// when <paramref name="project"/> is blank.
    /// </exception>
    public static LaneRole Resolve(LanesConfig? lanes, string project, string lane)
    {
        var name = (lane ?? string.Empty).Trim();
        if (name.Length == 0)
            throw ConductorException.Rejected("lane.role.lane.required", ConductorMessages.Text("lane.role.lane.required"));
        var proj = (project ?? string.Empty).Trim();
        if (proj.Length == 0) // a name map with no project to look it up in is a malformed call, not a role miss
            throw ConductorException.Rejected("lane.role.project.required", ConductorMessages.Text("lane.role.project.required"));

        var role = lanes?.RoleCount ?? 0;
        var evidence = lanes?.FileEvidence ?? LanesConfig.NotLoadedEvidence;

        var seat = lanes?.Find(proj, name);
        if (seat is not null && !string.IsNullOrWhiteSpace(seat.Role))
        {
            var runtime = seat.EffectiveRole;
            return new LaneRole(name, runtime, MappedSource, ConductorMessages.Text("lane.role.evidence#mapped", [
                new("project", proj),
                new("lane", name),
                new("role", runtime),
                new("count", role),
                new("evidence", evidence),
            ]));
        }

        // Two unmapped states: no seat under the name, or a seat that declares no role.
        var state = seat is null
            ? ConductorMessages.Text("lane.role.evidence#part.seat.missing", [new("project", proj), new("lane", name)])
            : ConductorMessages.Text("lane.role.evidence#part.role.empty", [new("project", proj), new("lane", name)]);

        return new LaneRole(name, name, IdentitySource, ConductorMessages.Text("lane.role.evidence#identity", [
            new("lane", name),
            new("state", state),
            new("count", role),
            new("evidence", evidence),
        ]));
    }
}
