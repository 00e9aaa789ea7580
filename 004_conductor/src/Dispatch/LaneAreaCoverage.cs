using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>What a phase of work improves code in — one <c>app</c>/<c>scope</c> pair.</summary>
/// <param name="App">The project's own vocabulary word (a profiler code-area occupant value).</param>
/// <param name="Scope">What of THAT surface, in words the project's operators interpret — never a generated path.</param>
/// <param name="Module">The optional module below the coarse app+module LaneSelector area.</param>
public sealed record PhaseCodeArea(string? App, string? Scope, string? Module = null)
{
    /// <summary>True when there is a scope worth measuring.</summary>
    public bool HasScope => !string.IsNullOrWhiteSpace(Scope);

    /// <summary>True when the phase names the surface it works on.</summary>
    public bool HasApp => !string.IsNullOrWhiteSpace(App);

    /// <summary>
    /// The region this phase improves, in the <c>{project}/{module}</c>
    /// LaneSelector form ownership joins on; null without an
    /// app. Delegates the composition to the one owner so phrasing and
    /// casing can never drift between gate, lane, and validator.
    /// </summary>
    public string? Key => HasApp ? WorktreeAreaKey.Of(App!, Module) : null;

    /// <inheritdoc />
    public override string ToString() =>
        (HasApp ? Key : ConductorMessages.Text("turn.lane.area.mismatch#part.app.none"))
        + "/"
        + (HasScope ? Scope!.Trim() : ConductorMessages.Text("turn.lane.area.mismatch#part.scope.none"));
}

/// <summary>
/// One phase of work's own area, and what its authority says.
/// <see cref="Home"/> is the area's authority, already
/// normalized; <see cref="Failure"/> says an authority EXISTS and could not be
/// read — as opposed to none, which is the unprofiled world. Callers read it
/// alongside the value so an absent (unprofiled) and an unmeasured
/// (authority down) home cannot read as the same world.
/// </summary>
public sealed record PhaseAreaHome(string? Home, string? Failure, string? Source = null)
{
    /// <summary>The unprofiled world.</summary>
    public static readonly PhaseAreaHome None = new(null, null);

    /// <summary>
    /// A coordinator-provided command that could not be read, carrying the
    /// writer's own structured reason. Preserved in <see cref="FailureCoded"/>
    /// while <see cref="Failure"/> remains the human text already emitted by
    /// older guard paths.
    /// </summary>
    public CodedError? FailureCoded { get; init; }
}

/// <summary>
/// How a product-work lane's declared areas relate to the work it selects.
/// An unreadable profiler boundary is its own kind, distinct from unset
/// (the world before this) and from mismatch — the
/// availability-not-correctness rule, same as the joins' reads.
/// </summary>
/// <param name="Home">What answered for the phase of work, when something did.</param>
/// <param name="Failure">Distinguished from <see cref="Home"/> null so an unprofiled project cannot mismatch.</param>
public sealed record LaneAreaFit(LaneAreaFitKind Kind, string? Home = null, string? Failure = null, string? Source = null)
{
    /// <summary>
    /// A writer-owned failure code for a home authority that was readable but
    /// could not answer. Null for an ordinary unreadable home. Structured
    /// dispatch code reads this instead of parsing the rendered <see cref="Failure"/>.
    /// </summary>
    public CodedError? FailureCoded { get; init; }
}

/// <summary>The verdicts of the coverage gate.</summary>
public enum LaneAreaFitKind
{
    /// <summary>A declared area covers the work, or one is <c>__all__</c> — the operator's conscious widening.</summary>
    Covered,

    /// <summary>The declaration presents no area at all — the world before coverage existed.</summary>
    Unset,

    /// <summary>The phase names no scope and no declared area covers its app.</summary>
    ScopeRequired,

    /// <summary>Someone answered the same question and the answer is not here.</summary>
    Mismatch,

    /// <summary>An authority exists and could not be read — distinct from no answer.</summary>
    Unmeasured,
}

/// <summary>
/// Which LaneSelector area satisfies coverage and which class of authority it
/// answered through. The route never changes which area must be selected; it
/// only makes the kind of selector that answered observable.
/// </summary>
public static class LaneAreaVia
{
    public const string Area = "area";
    public const string App = "app";
    public const string All = "all";
    public const string Project   = "project";

    public static string Of(LaneAreaSelector selector) =>
        selector.IsAll ? All : selector.IsProjectLevel ? Project : selector.IsWholeApp ? App : Area;
}

/// <summary>
/// The lane-area coverage fit: the work's measured area matched against the
/// declared areas.
/// Coverage is lattice containment: a selector may cover finer work instead of
/// flagging it as a mismatch, while an unset common area remains only the older
/// world. mode/policy decides whether a Mismatch disclaims (<c>off</c>), marks
/// (<c>warn</c>) or refuses (<c>strict</c>); the fit itself simply answers.
/// </summary>
public static class LaneAreaCoverage
{
    /// <summary>
    /// The stable diagnosis code the lane guard emits when a lane declares
    /// <c>areas: []</c> while sibling lanes on the same project declare
    /// areas. Paired with <see cref="MismatchCode"/> so readers branch on
    /// the code instead of substring-matching prose.
    /// </summary>
    public const string UnsetCode = "turn.lane.areas.unset";

    /// <summary>
    /// Stable code for "the lane's declared areas do not cover the
    /// phase's work area".
    /// </summary>
    public const string MismatchCode = "turn.lane.area.mismatch";

    /// <summary>
    /// The lane assignment error for workflow with a general phase scope but no area.
    /// </summary>
    public const string ScopeRequiredCode = "turn.phase.scope.required";

    /// <summary>
    /// Fit the lane against a prepared home resolution. A phase without a
    /// scope is measured on its app key alone; a scope with no app is
    /// measured on the scope alone; otherwise the home resolution answers for
    /// the phase's app, falling back to the literal declared app when it
    /// names none.
    /// </summary>
    /// <param name="areas">The lane's declared areas (Spec.LaneSelector.Areas).</param>
    /// <param name="area">The area the phase of work improves.</param>
    /// <param name="home">
    /// The profiler resolution for the phase of work.
    /// </param>
    public static async Task<LaneAreaFit> FitAsync(
        IReadOnlyList<LaneAreaSelector> areas,
        PhaseCodeArea area,
        Func<Task<PhaseAreaHome>> home)
    {
        if (areas.Count == 0)
        {
            return new LaneAreaFit(LaneAreaFitKind.Unset);
        }
        if (areas.Any(a => a.IsAll))
        {
            return new LaneAreaFit(LaneAreaFitKind.Covered);
        }

        if (!area.HasScope)
        {
            var matches = CoveringSelector(areas, area.Key, area.Scope) is not null;
            return new LaneAreaFit(matches ? LaneAreaFitKind.Covered : LaneAreaFitKind.ScopeRequired);
        }

        if (!area.HasApp)
        {
            return new LaneAreaFit(
                CoveringSelector(areas, null, area.Scope) is not null
                    ? LaneAreaFitKind.Covered
                    : LaneAreaFitKind.Mismatch);
        }

        var resolved = await home();

        var failure = resolved.Failure;
        if (failure is not null)
        {
            return new LaneAreaFit(
                LaneAreaFitKind.Unmeasured, resolved.Home, failure, resolved.Source)
            {
                FailureCoded = resolved.FailureCoded
            };
        }

        var app = resolved.Home ?? area.App!.Trim();
        var covered = CoveringSelector(areas, app, area.Scope) is not null;
        return new LaneAreaFit(
            covered ? LaneAreaFitKind.Covered : LaneAreaFitKind.Mismatch, resolved.Home, null, resolved.Source);
    }

    /// <summary>
    /// The most specific declared selector that covers the work, or null.
    /// </summary>
    public static LaneAreaSelector? CoveringSelector(
        IReadOnlyList<LaneAreaSelector> areas, string? areaKey, string? scope) =>
        areas
            .Where(a => string.IsNullOrWhiteSpace(scope)
                ? CoversWholeApp(a, areaKey)
                : a.Covers(areaKey, scope))
            .OrderBy(a => a.Specificity)
            .FirstOrDefault();

    private static bool CoversWholeApp(LaneAreaSelector selector, string? areaKey)
        => selector.IsAll
           || selector.IsProjectLevel && LaneAreaSelector.IsUnowned(areaKey)
           || selector.IsWholeApp
              && !string.IsNullOrWhiteSpace(areaKey)
              && string.Equals(selector.App,
                  WorktreeAreaKey.AppOf(areaKey!.Trim()),
                  StringComparison.OrdinalIgnoreCase);

    /// <summary>The general resolution projected into the gate's home-or-failure shape.</summary>
    public static PhaseAreaHome HomeOf(PhaseAreaResolution resolution, PhaseCodeArea area)
    {
        var resolved = resolution.Area;
        if (resolved is null)
        {
            // A failed resolution names its failure, never a profiler absence.
            return new PhaseAreaHome(
                null,
                ConductorMessages.Text("turn.lane.area.mismatch#part.home.unresolved",
                    ("code", resolution.Code ?? ""),
                    ("failure", resolution.Failure ?? "")),
                null)
            {
                FailureCoded = resolution.FailureCoded
                               ?? new CodedError(resolution.Code ?? "turn.phase.area.unmeasured", ErrorParams.Of())
            };
        }

        return resolved.Source == "none"
            ? new PhaseAreaHome(area.Key, null, resolved.Source)
            : new PhaseAreaHome(resolved.Key, null, resolved.Source);
    }
}
