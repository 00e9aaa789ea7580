using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// A lane's area-ownership selector — the slice of the project-scoped area pool a lane is bound to
/// at adoption, and that gates which worktree builds it may provision. This is the «a в лейне» model
/// (plan/adr/004): the areas a request touches never rebind a live lane — the lane owns a fixed
/// selector for its lifetime and only re-adoption (<c>lane_release</c> + admit) swaps it.
/// Worktree ADDRESSING is a separate concern (<c>branch = task.slug</c>, worktree-only
/// <c>area_name</c>, spec/domain/006): this selector no longer supplies worktree names.
/// </summary>
/// <remarks>
/// <para>
/// Grammar, parsed as <c>&lt;app&gt;[/&lt;module&gt;]/&lt;scope&gt;</c> — two or three segments;
/// concrete addresses are exactly 3 segments (<c>app/module/scope</c>):
/// </para>
/// <list type="bullet">
///   <item><description><c>*</c> — unlimited: covers every concrete area, unowned included (no area recorded).</description></item>
///   <item><description><c>checkpoint-rs/conductor-dotnet/lane</c> — full descent: only the exact concrete address.</description></item>
///   <item><description><c>checkpoint-rs/conductor-dotnet/*</c> — descent to module: the whole subtree, every scope of that module.</description></item>
///   <item><description><c>checkpoint-rs/lane</c> — app and scope: that scope under any module of the app.</description></item>
///   <item><description><c>checkpoint-rs/*</c> — whole app: every concrete area under that app.</description></item>
///   <item><description><c>*/&lt;x&gt;</c>, <c>&lt;app&gt;/*/&lt;x&gt;</c>, <c>&lt;app&gt;/&lt;module&gt;/x*</c> — app wildcard / module wildcard / partial scope wildcard: rejected with code <c>lane.area.invalid</c>.</description></item>
///   <item><description><c>~</c> — project level: covers only areas with NO area recorded (unowned), like <c>*</c> does, minus the owned ones — the first-class verb for «this lane's work is outside every area». An app literally named <c>~</c> is rejected; the <c>~</c> form never carries a wildcard or slashes.</description></item>
/// </list>
/// <para>
/// A lane's selector is immutable: <see cref="Covers"/> is pure pattern matching, usable both as an
/// admission veto at parent spawn and as the per-request enforcement of <c>build_branch</c> /
/// <c>worktree_provision</c>. Worktrees are addressed by branch, NOT by area, so matching is
/// on the concrete area segments only. Segments must be non-empty, match case-insensitively
/// (folding at parse), and carry no whitespace; a <c>$</c>-prefixed app is rejected as reserved;
/// empty segments and fewer than two or more than three segments are rejected.
/// </para>
/// </remarks>
[JsonConverter(typeof(LaneAreaSelectorJsonConverter))]
public sealed record LaneAreaSelector
{
    /// <summary>Error code for a rejected selector.</summary>
    public const string InvalidCode = "lane.area.invalid";

    /// <summary>The unlimited pattern: covers every concrete area, unowned included.</summary>
    public const string Wildcard = "*";

    /// <summary>
    /// The <c>~</c> project-level verb: a
    /// lane spawned in bare mode (no worktrees/ ABD, no git) binds to the reserved
    /// project-level area of its project. It is a first-class selector form, NOT the unlimited
    /// <see cref="All"/>: <c>~</c> covers exactly the areas with NO area recorded (<c>areaKey</c>
    /// null/blank), i.e. <see cref="All"/> covers everything while <c>~</c> covers only the unowned
    /// subset. An app literally named <c>~</c> is rejected as the reserved marker. Specificity
    /// (<see cref="Specificity"/> = 3, id/lane table) ranks it like a whole-app pin.
    /// </summary>
    public const string ProjectLevelText = "~";

    /// <summary>The unlimited pattern: covers every concrete area, unowned included. Parsed from <see cref="Wildcard"/>. NOT the bare-mode verb — that is <see cref="ProjectLevel"/> (<c>~</c>).</summary>
    public static readonly LaneAreaSelector All = new(null, null, null);

    /// <summary>The <c>~</c> project-level selector: covers exactly the areas with NO area recorded — <c>areaKey</c> null/blank — and everything <see cref="All"/> covers minus the owned ones. Specificity 3, id/lane table.</summary>
    public static readonly LaneAreaSelector ProjectLevel = new(null, null, null, projectLevel: true);

    private readonly string? app;

    private LaneAreaSelector(string? app, string? module, string? scope, bool projectLevel = false)
    {
        this.app = app;
        this.module = module;
        this.scope = scope;
        this.projectLevel = projectLevel;
    }

    /// <summary>
    /// The app level — exactly one concrete area segment under the pattern the areas are designed
    /// around (<c>app/module/scope</c>, spec/domain/001). <c>null</c> only for
    /// the two whole-pool selectors: <see cref="All"/> (<c>*</c>) and the reserved <c>~</c>
    /// project-level selector (<see cref="IsProjectLevel"/>).
    /// </summary>
    public string? App => app;

    /// <summary>
    /// The <c>~</c> project-level selector: covers only areas with NO
    /// area recorded. Distinct from <see cref="All"/> (which covers the unowned too) and from a
    /// concrete selector.
    /// </summary>
    public bool IsProjectLevel => projectLevel;

    private readonly bool projectLevel;

    /// <summary>Second level: the module — the middle segment under the <c>app/module/scope</c> pattern. <c>null</c> on the all-, whole-app, app-and-scope and <c>~</c> selectors.</summary>
    public string? Module => module;

    private readonly string? module;

    /// <summary>Third level: the last segment, or <c>null</c> when it is <c>*</c> (<c>app/module/*</c>, <c>app/*</c>) and on the all- and <c>~</c> selectors.</summary>
    public string? Scope => scope;

    private readonly string? scope;

    /// <summary>Whether the selector is the <see cref="All"/> pattern (<c>*</c>).</summary>
    public bool IsAll => App is null && !IsProjectLevel;

    /// <summary>Whether the selector is the whole-app form (<c>&lt;app&gt;/*</c>).</summary>
    public bool IsWholeApp => App is not null && Module is null && Scope is null;

    /// <summary>Whether the selector names a concrete area or a module descent.</summary>
    public bool HasModule => Module is not null;

    /// <summary>
    /// The area key of the selector, derived by <see cref="WorktreeAreaKey.Of"/> from <see cref="App"/>
    /// and <see cref="Module"/>; <c>null</c> on the all- selector and on <c>~</c>.
    /// </summary>
    public string? AreaKey => App is null ? null : WorktreeAreaKey.Of(App, Module);

    /// <summary>The canonical text of the selector, e.g. <c>checkpoint-rs/conductor-dotnet/lane</c>. Matches <see cref="TryParse"/>'s accepted input — including the reserved <c>~</c> project-level selector.</summary>
    public override string ToString()
        => IsProjectLevel ? ProjectLevelText : App is null ? Wildcard : AreaKey + "/" + (Scope ?? Wildcard);

    /// <summary>
    /// Specificity for routing OVERLAP: all = 4 ⊃ whole app =
    /// project level = 3 ⊃ app and scope = 2 ⊃ module 1 ⊃ concrete 0. The maximum among
    /// overlapping selectors wins.
    /// </summary>
    public int Specificity => IsAll ? 4 : IsWholeApp || IsProjectLevel ? 3 : HasModule ? (Scope is null ? 1 : 0) : 2;

    /// <summary>
    /// Whether this selector covers a worktree area. <paramref name="areaKey"/> — the worktree's
    /// recorded <c>app/module/scope</c> or <c>null</c>/empty for an unowned
    /// worktree; <paramref name="scope"/> — the command's scope. The wildcard <see cref="All"/> covers
    /// every area, including an unowned one; the <c>~</c> project-level selector
    /// (<see cref="IsProjectLevel"/>) covers only the unowned areas; the other forms require a recorded
    /// area and a scope, and match the app, the module (when set) and the scope (when set),
    /// case-insensitively.
    /// </summary>
    public bool Covers(string? areaKey, string? scope)
    {
        if (IsAll) return true;
        if (IsProjectLevel) return IsUnowned(areaKey);
        if (string.IsNullOrWhiteSpace(areaKey) || string.IsNullOrWhiteSpace(scope)) return false;
        var k = areaKey.Trim();
        if (!string.Equals(App, WorktreeAreaKey.AppOf(k), StringComparison.OrdinalIgnoreCase)) return false;
        if (Module is not null && !string.Equals(Module, WorktreeAreaKey.ModuleOf(k), StringComparison.OrdinalIgnoreCase)) return false;
        return Scope is null || string.Equals(Scope, scope.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a recorded area key is the «no area recorded» state: <c>null</c>, empty or whitespace.</summary>
    public static bool IsUnowned(string? areaKey) => string.IsNullOrWhiteSpace(areaKey);

    /// <summary>Parses <paramref name="raw"/> into a selector, rejecting anything outside the selector grammar with <c>lane.area.invalid</c>; the message carries the input, the <c>reason</c> and the forms hint.</summary>
    /// <exception cref="ConductorException">The input is not a valid selector.</exception>
    public static LaneAreaSelector Parse(string raw)
    {
        if (!TryParse(raw, out var selector, out var reason))
            throw ConductorException.Rejected(InvalidCode, ConductorMessages.Text(InvalidCode, ("raw", raw), ("reason", reason), ("forms", Forms)), extensions: InvalidParams(raw, reason));
        return selector;
    }

    /// <summary>The machine detail for a rejected selector (datacontract.md §2.1): the offending <c>raw</c> input, the <c>reason</c>, the rejected <c>items</c> list (set only on the atomic list check), plus the admission context — <c>lane</c> / <c>areas</c> / <c>project</c> — when known.</summary>
    public static IReadOnlyDictionary<string, object?> InvalidParams(string? raw = null, string? reason = null, IReadOnlyList<string>? items = null, string? project = null, string? lane = null, string? areas = null)
        => ErrorParams.Of(("raw", raw), ("reason", reason), ("items", items), ("project", project), ("lane", lane), ("areas", areas));

    /// <summary>The «forms» hint line of a rejection message.</summary>
    private static string Forms => ConductorMessages.Text("lane.area.invalid#part.forms");

    /// <summary>Parses a list of selectors atomically: any invalid element rejects the whole list («любой невалидный элемент отклоняет весь список»), reporting every invalid element at once. Duplicates are kept once.</summary>
    /// <exception cref="ConductorException">At least one element is not a valid selector.</exception>
    public static IReadOnlyList<LaneAreaSelector> ParseList(IEnumerable<string?> raw)
    {
        var parsed = new List<LaneAreaSelector>();
        var problems = new List<string>();
        var rejected = new List<string>();
        foreach (var item in raw ?? [])
        {
            if (!TryParse(item, out var selector, out var reason))
            {
                problems.Add($"'{item}' ({reason})");
                rejected.Add(item ?? string.Empty);
                continue;
            }
            if (!parsed.Contains(selector)) parsed.Add(selector);
        }
        if (problems.Count > 0)
            throw ConductorException.Rejected(InvalidCode, ConductorMessages.Text("lane.area.invalid#list", ("items", string.Join("; ", problems)), ("forms", Forms)), extensions: InvalidParams(items: rejected));
        return parsed;
    }

    /// <summary>
    /// Parses <paramref name="raw"/> without throwing. Fails (returning <c>false</c> with a
    /// human-readable <paramref name="reason"/>) on: an empty selector, fewer than two or more than
    /// three segments, an empty segment (so <c>vendor/</c> is rejected), any internal whitespace, an
    /// app wildcard (<c>*/ds</c>), an app named <c>~</c> (<c>~/ds</c>), a <c>$</c>-prefixed app
    /// (<c>$work/ds</c>, a reserved app name), a module wildcard, or a partial
    /// wildcard inside a scope (<c>vendor/dspy*</c>). A trailing <c>*</c> scope is accepted and
    /// leaves <see cref="Scope"/> unset. The whole text <c>*</c> is <see cref="All"/> and the whole
    /// text <c>~</c> is <see cref="ProjectLevel"/>. Segments are folded to lowercase at parse —
    /// <c>CheckPoint-rs/Conductor-DotNet/DS</c> and <c>checkpoint-rs/conductor-dotnet/ds</c> yield the
    /// same selector.
    /// </summary>
    public static bool TryParse(string? raw, out LaneAreaSelector selector, out string reason)
    {
        selector = All;
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0) return Fail(ConductorMessages.Text("lane.area.invalid#reason.empty"), out reason);
        if (text == Wildcard)
        {
            reason = string.Empty;
            return true;
        }
        // The reserved <c>~</c> project-level verb is recognized only as the WHOLE selector
        // text — an app literally named <c>~</c> with module/scope (<c>~/ds</c>) never reaches this
        // check and is rejected below as a reserved app name: the verb lives on the selector level,
        // not on the area namespace.
        if (text == ProjectLevelText)
        {
            selector = ProjectLevel;
            reason = string.Empty;
            return true;
        }

        var slices = text.Split('/');
        if (slices.Length is < 2 or > 3) return Fail(slices.Length == 1 ? ConductorMessages.Text("lane.area.invalid#reason.no.slash") : ConductorMessages.Text("lane.area.invalid#reason.too.many.slashes"), out reason);
        var app = slices[0];
        var module = slices.Length == 3 ? slices[1] : null;
        var scope = slices[^1];
        if (slices.Any(static p => p.Length == 0))
            return Fail(slices.Length == 3 ? ConductorMessages.Text("lane.area.invalid#reason.module.part.empty") : ConductorMessages.Text("lane.area.invalid#reason.part.empty"), out reason);
        if (text.Any(char.IsWhiteSpace)) return Fail(ConductorMessages.Text("lane.area.invalid#reason.whitespace"), out reason);
        if (app.Contains('*')) return Fail(ConductorMessages.Text("lane.area.invalid#reason.app.wildcard"), out reason);
        if (app == ProjectLevelText) return Fail(ConductorMessages.Text("lane.area.invalid#reason.app.project.level", ("text", ProjectLevelText)), out reason);
        if (app.StartsWith('$')) return Fail(ConductorMessages.Text("lane.area.invalid#reason.app.reserved", ("app", app)), out reason);
        if (module is not null && module.Contains('*')) return Fail(ConductorMessages.Text("lane.area.invalid#reason.module.wildcard"), out reason);
        if (scope != Wildcard && scope.Contains('*')) return Fail(ConductorMessages.Text("lane.area.invalid#reason.scope.partial.wildcard"), out reason);

        selector = new LaneAreaSelector(app.ToLowerInvariant(), module?.ToLowerInvariant(), scope == Wildcard ? null : scope.ToLowerInvariant());
        reason = string.Empty;
        return true;
    }

    private static bool Fail(string why, out string reason)
    {
        reason = why;
        return false;
    }
}
