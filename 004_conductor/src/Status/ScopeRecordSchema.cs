using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

// A3.1's one-place schema (PLAN_conductor_scope.md chunk A3.1): what
// `scope --record` keeps, captured here, just after the walk, instead of re-walked at run
// time. Once a run starts, nothing about which lane matched, which sorted first, or which
// step read what gets re-deduced -- the A2.6 engine takes an explicit lane instead. Prints
// nothing itself: it is data, read back by WorkflowStatus's own line renderer and by A3.2's
// run record. Handles only, never contents, for the enumerable parts (step ids, file paths,
// project paths) -- the documented exception the degraded branch's one free-text field is a
// known gap measured in A3.4 (PLAN_conductor_scope.md A2.0 Decisions 6); a non-reference
// `uses:` is the one free-text destination that does not apply here either, since the
// record keeps a known map's structure, never a `scope --record`-rejected one.

/// <summary>One lane in the workflow's map -- the structural fact BoundedScope asks of a
/// map (§6), read from its script rather than any executable running: a reference that
/// escapes the declaring file's tree names no lane, and a step referencing nothing gets
/// none (§2). <c>Enabled</c> is the map's own declaration, never mutated by a scope run.</summary>
public sealed record ScopeRecordLane(
    string Name,
    string Role,
    bool Enabled,
    string Via);

/// <summary>One step's actual reach: the working copies and declared projects that step
/// reads -- or, for a script-backed step, the script file an unconstrained reach passes to
/// the tool that measures it (§6).</summary>
public sealed record ScopeRecordStep(
    string Kind,
    string Path,
    string Script,
    IReadOnlyList<string>? Projects,
    string Unmeasured)
{
    /// <summary>The count itself, or null -- §3: "N projects", never a guess.</summary>
    public int? ProjectCount => Projects?.Count;

    /// <summary>One of <see cref="ScopeAreaMapCodes"/>, when the step could not be measured.</summary>
    public string? UnmeasuredCode { get; init; }

    /// <summary>The coded parts behind <see cref="Unmeasured"/>.</summary>
    public IReadOnlyList<CodedPart>? UnmeasuredParts { get; init; }
}

/// <summary>The line BoundedScope's measurability requirement guards (§6, NEXT item 5):
/// what <c>scope --record</c> keeps when it could not walk the workflow's map honestly.
/// Renderers print the specifics; <see cref="ScopeRecordStep.UnmeasuredCode"/> is the wire knob --
/// namespaced as <c>scope.area.map.unresolved</c>, <c>scope.area.steps.tree.unread</c>, or
/// <c>scope.area.steps.graphs.unread</c>, the same slot §7 already reserves (none re-typed
/// here past these registry-governed strings, exactly as A3.0/A3.1's
/// <c>PlanBlockedCode</c>).</summary>
public static class ScopeAreaMapCodes
{
    public const string MapUnresolved = "scope.area.map.unresolved";
    public const string StepsTreeUnread = "scope.area.steps.tree.unread";
    public const string StepsGraphsUnread = "scope.area.steps.graphs.unread";

    /// <summary>A single step's own domain would be wrong because the step's command
    /// declares no projects constant -- so discovery found at least two graphs under its
    /// resolved root and none is provably the one it is about to build. Scopes the whole
    /// render: the run builds exactly that unprovable one.</summary>
    public const string StepGraphIncomplete = "scope.area.step.graph.incomplete";

    /// <summary>The slot the unmeasured paths count (<c>gaps</c>), shared with the passing
    /// A2.2 -- the same slot also told an empty measurement outside a repository, which has
    /// no workflows to unmeasure.</summary>
    public const string GapsSlot = "gaps";

    public static readonly IReadOnlyList<string> All =
    [
        MapUnresolved,
        StepsTreeUnread,
        StepsGraphsUnread,
        StepGraphIncomplete,
    ];
}
