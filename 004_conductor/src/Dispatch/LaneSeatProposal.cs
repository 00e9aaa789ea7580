using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>The declared name of a <b>seat</b> the conductor is about to start &#x2014; pure arithmetic over the operator's words.</summary>
public sealed record LaneSeatProposal(string Lane, string Role, string Area, string Kind = "work")
{
    /// <summary>The error code of a name that cannot be stamped on the seat the words name.</summary>
    public const string CollisionCode = "lane.proposal.name.collision";

    /// <summary>The error code of a project-level start whose app-key registry could not be measured.</summary>
    public const string NameUnmeasuredCode = "lane.proposal.name.unmeasured";

    private const string ReviewSuffix = "-review";

    /// <summary>Shapes the declared <b>lane</b> name from the words an operator typed.</summary>
    /// <remarks>
    /// An unowned area yields a project-level seat, which is refused when the project name is a registered
    /// app key or when the registry could not be measured. Otherwise a missing scope covers the area's app,
    /// <c>*</c> covers the area, and a named scope narrows the area.
    /// </remarks>
    public static LaneSeatProposal For(
        string project, string areaKey, string scope, string role, string kind = "work", ProjectAppKeys? appKeys = null)
    {
        var lane = role.Trim();
        var projectKind = LaneSeatKinds.Parse(kind) ?? "work";
        var scopeText = string.IsNullOrWhiteSpace(scope) ? null : scope.Trim();
        var area = LaneAreaSelector.IsUnowned(areaKey) ? null : areaKey.Trim();

        if (area is null)
        {
            RequireProjectNameFree(project.Trim(), lane, appKeys);
            return ProjectLevel(project, lane, projectKind);
        }

        string stem;
        string seatArea;
        bool named;
        if (scopeText is null)
        {
            var app = WorktreeAreaKey.AppOf(area);
            var extent = app + "/*";
            seatArea = extent;
            stem = app;
            named = false;
        }
        else if (scopeText == "*")
        {
            var extent = area + "/*";
            seatArea = extent;
            stem = area;
            named = false;
        }
        else
        {
            // A named narrowing reads through the seat's own scope, so its name is the area and the scope it
            // covers &#x2014; two narrowings of the same area are two seats.
            var literal = area + "/" + scopeText;
            var narrowed = area + "-" + scopeText;
            seatArea = literal;
            stem = narrowed;
            named = true;
        }

        return Named(stem, seatArea, lane, projectKind, named && string.Equals(lane, scopeText, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Shapes a <b>project-level</b> seat &#x2014; one that wakes on any touch under its project.</summary>
    public static LaneSeatProposal ProjectLevel(string project, string role, string kind = "work") =>
        Named(project.Trim(), "~", role.Trim(), LaneSeatKinds.Parse(kind) ?? "work", roleIsScope: false);

    /// <summary>Names the seat the words determine, and refuses the name that cannot be stamped on it.</summary>
    /// <param name="stem">The name's subject: the project for a project-level seat, the area key for anything narrower.</param>
    /// <param name="area">The area the seat reads.</param>
    /// <param name="roleIsScope"><see langword="true"/> when the role equals the named scope, so the stem alone is the name; <see langword="false"/> appends the role.</param>
    private static LaneSeatProposal Named(string stem, string area, string role, string kind, bool roleIsScope)
    {
        var proposed = kind == "review"
            ? stem + ReviewSuffix
            : roleIsScope ? stem : stem + "-" + role;
        var name = proposed.Replace('/', '-').ToLowerInvariant();

        if (kind == "work" && name.EndsWith(ReviewSuffix, StringComparison.Ordinal))
            throw ConductorException.Rejected(
                CollisionCode,
                ConductorMessages.Text("lane.proposal.name.collision#review.suffix", [
                    new("role", role),
                    new("area", area),
                    new("lane", name),
                    new("suffix", ReviewSuffix),
                    new("review", "review"),
                ]),
                extensions: CollisionParams(role, area, name, null));

        return new(name, role, area.ToLowerInvariant(), kind);
    }

    /// <summary>
    /// Refuses a project-level name when the registry names the project as an app key, and raises when the
    /// registry could not be measured.
    /// </summary>
    private static void RequireProjectNameFree(string project, string role, ProjectAppKeys? appKeys)
    {
        var names = appKeys?.Names(project);
        if (names is not null)
        {
            if (names.Value)
            {
                throw ConductorException.Rejected(
                    CollisionCode,
                    ConductorMessages.Text("lane.proposal.name.collision#project.app", [
                        new("role", role),
                        new("area", "~"),
                        new("project", project),
                    ]),
                    extensions: CollisionParams(role, "~", null, project));
            }
            return;
        }

        var failure = appKeys?.Failure ?? ConductorMessages.Text("lane.proposal.name.unmeasured#part.keys.unread");
        throw ConductorException.Instrument(
            NameUnmeasuredCode,
            ConductorMessages.Text(NameUnmeasuredCode, [new("project", project), new("failure", failure)]));
    }

    private static IReadOnlyDictionary<string, object?> CollisionParams(string role, string area, string? name, string? project) =>
        ErrorParams.Of(("role", role), ("area", area), ("lane", name), ("project", project));
}
