/*
 * Reads a JSON scopes file whose top-level keys declare areas, legacy app keys and two reserved
 * maps ($unowned root declarations and $always-loaded surfaces), validates it, and answers
 * ownership and coverage questions from it. Each instance query starts from ReadRaw, which parses
 * the injected content or the file on disk anew. Areas then validates the area records, their
 * ungated paths, shared settings and cross-app uses, and throws JsonException with a localized
 * message on the first violation. Graphs turns every area that has build steps into step claims
 * against an IBuildTreeView. Ownership, coverage and outside-root reports place repo-relative
 * paths against those claims, the area cones and the reserved declarations. ReadAtHeadAsync builds
 * an instance from the file's text at git HEAD.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Holds only the path and optional text, and caches no parsed state, so each query method re-reads
/// and re-validates the whole file and can throw the same JsonException every time.
/// </summary>
public sealed class WorktreeScopesFile
{
    /// <summary>
    /// When content is given it is parsed instead of the file, and Path then serves only as a
    /// label, as with the HEAD readings built by ReadAtHeadAsync.
    /// </summary>
    public WorktreeScopesFile(string path, string? content = null)
    {
        this.content = content;
        this.Path = path;
    }

    /// <summary>
    /// Any of these names, matched ignoring case, makes a slash-free key an area record in
    /// IsAreaRecord; inside an area record, a field outside this set is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> AreaFields = new HashSet<string>(["cone", "closure", "build", "steps", "ungated", "shared", "uses"], StringComparer.OrdinalIgnoreCase);
    readonly string? content;
    /// <summary>
    /// The fields that form a build entry: an area with any of them gets a WorktreeScopeEntry and a
    /// place in the area map, while an area with only uses does not.
    /// </summary>
    static readonly IReadOnlySet<string> EntryFields = new HashSet<string>(["cone", "closure", "build", "steps"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults make property names match ignoring case when ReadAreaEntry binds the entry
    /// fields onto ScopeEntryPayload.
    /// </summary>
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    public const string UngatedField = "ungated";
    public const string SharedField = "shared";
    public const string SharedLabelField = "label";
    public const string SharedAboutField = "about";
    public const string UsesField = "uses";
    public const string UseAreaField = "area";
    public const string UseDefaultForField = "defaultFor";
    /// <summary>
    /// Scope name that IsConelessByDesign treats the same as a missing scope.
    /// </summary>
    public const string KnowledgeBaseScope = "knowledge-base";
    /// <summary>
    /// Reserved top-level key for root declarations: path prefixes, each with a gate and an
    /// optional materialize flag.
    /// </summary>
    public const string UnownedKey = "$unowned";
    /// <summary>
    /// Reserved top-level key mapping path prefixes to a surface name; any other key starting with
    /// '$' is refused by Areas.
    /// </summary>
    public const string AlwaysLoadedKey = "$always-loaded";
    public string Path { get; }

    /// <summary>
    /// Blank or null yields null; anything else is trimmed, so ' web ' becomes 'web'.
    /// </summary>
    public static string? ResolveConeScope(string? scope) =>
        string.IsNullOrWhiteSpace(scope) ? null : scope.Trim();

    /// <summary>
    /// Compares without trimming, so a padded 'knowledge-base' matches only after passing through
    /// ResolveConeScope.
    /// </summary>
    public static bool IsConelessByDesign(string? coneScope) =>
        coneScope is null || string.Equals(coneScope, KnowledgeBaseScope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads only the $always-loaded map; the area records are not validated on this path.
    /// </summary>
    public IReadOnlyList<AlwaysLoadedSurface> AlwaysLoaded() => AlwaysLoadedDeclarations(ReadRaw());

    /// <summary>
    /// Reads only the $unowned map, so a malformed area elsewhere does not fail this call, while an
    /// invalid declaration still throws.
    /// </summary>
    public IReadOnlyList<WorktreeScopeUnownedDeclaration> Unowned() =>
        [.. UnownedDeclarations(ReadRaw()).Select(d => new WorktreeScopeUnownedDeclaration(d.Key, d.Value.Gate, d.Value.Materialize, d.Value.IsDirectory))];

    /// <summary>
    /// Reads every area declared in the file.
    /// </summary>
    public WorktreeAreaMap LoadAreas() => Areas(ReadRaw());
    /// <summary>
    /// One match per area that has a build entry; areas that hold only uses never appear.
    /// </summary>
    public IReadOnlyList<WorktreeScopeMatch> LoadRecords() => Records(ReadRaw());
    static List<WorktreeScopeMatch> Records(Dictionary<string, Dictionary<string, JsonElement>>? raw) =>
        [.. Areas(raw).Areas.Values.Select(area => area.AsMatch())];

    /// <summary>
    /// Each app named anywhere in the file: the apps of the areas and the
    /// legacy top-level keys.
    /// </summary>
    public IReadOnlySet<string> LoadApps()
    {
        // Runs the full validation of Areas, so a file with any invalid area throws here even
        // though only names are wanted.
        WorktreeAreaMap areas = Areas(ReadRaw());
        // Legacy keys are top-level keys that are neither reserved nor area records; the union
        // ignores case, so 'Web' and 'web' count once.
        HashSet<string> apps = new(areas.Apps, StringComparer.OrdinalIgnoreCase);
        apps.UnionWith(areas.LegacyKeys);
        return apps;
    }

    /// <summary>
    /// Selects the one area a phase owns, by its key.
    /// </summary>
    public WorktreeScopeMatch? Find(PhaseArea area) =>
        area.HasRecord && LoadAreas().Areas.TryGetValue(area.Key, out WorktreeArea? found) ? found.AsMatch() : null;

    /// <summary>
    /// Cone roots that two areas of different apps both declare. A phase
    /// from each may name the same file, so the report lists each such root
    /// once per pair of areas.
    /// </summary>
    public IReadOnlyList<string> ConeOverlaps()
    {
        // The list is enumerated once per area in the cross join below, so it is built once
        // instead of re-running Areas.
        List<WorktreeArea> areas = [.. Areas(ReadRaw()).Areas.Values];
        // A pair is kept only when the first key sorts ordinally before the second, so each
        // unordered pair is visited once and no area pairs with itself; roots are compared after
        // RepoPaths.Relative, ignoring case. Areas 'api/core' and 'web/ui' of different apps that
        // both declare 'src/shared' give the single line 'api/core:src/shared <->
        // web/ui:src/shared', with each root as declared.
        return [.. areas
            .SelectMany(a => areas, (a, b) => (a, b))
            .Where(r => string.CompareOrdinal(r.a.Key, r.b.Key) < 0 && !string.Equals(r.a.App, r.b.App, StringComparison.OrdinalIgnoreCase))
            .SelectMany(r => r.a.Entry.Cone, (r, x) => (r, x))
            .SelectMany(a => a.r.b.Entry.Cone, (a, y) => (a, y))
            .Where(a => string.Equals(RepoPaths.Relative(a.a.x), RepoPaths.Relative(a.y), StringComparison.OrdinalIgnoreCase))
            .Select(a => $"{a.a.r.a.Key}:{a.a.x} <-> {a.a.r.b.Key}:{a.y}")
            .Distinct()
            .Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// The areas that most specifically cover the path: the longest cone root
    /// containing it, by its relative length, plus every area declaring a root
    /// of that same length, which is a tie.
    /// </summary>
    static (int Depth, IReadOnlyList<WorktreeArea> Holders) LongestAreaRoot(IReadOnlyCollection<WorktreeArea> areas, string path)
    {
        // Each area contributes the length of its longest covering root, or -1 when none covers
        // the path. With roots that relativize to 'src' (3) and 'src/app' (7), the path
        // 'src/app/x.cs' gives depths 3 and 7, and only the second area is returned.
        List<(WorktreeArea Area, int Depth)> holders = [.. areas
            .Select(a => (Area: a, Depth: a.Entry.Cone
                .Where(root => RepoPaths.Covers(root, path))
                .Select(root => RepoPaths.Relative(root).Length).DefaultIfEmpty(-1).Max()))
            .Where(h => h.Depth >= 0)];
        // With no covering root the depth is -1, which OnSurface compares against, so any owned
        // root that covers the path then qualifies.
        if (holders.Count == 0)
        {
            return (-1, Array.Empty<WorktreeArea>());
        }
        // Every area reaching the best depth is returned, so an equal root declared by two areas
        // yields both.
        int best = holders.Max(h => h.Depth);
        return (best, [.. holders.Where(h => h.Depth == best).Select(h => h.Area)]);
    }

    /// <summary>
    /// The declaration area a path belongs to by cone coverage, as a function
    /// over repo-relative paths: the area with the longest cone root that
    /// covers the path. Ties name the lowest key in ordinal order.
    /// </summary>
    public Func<string, string?> DeclarationAreas()
    {
        // The areas are captured once here; the returned function does not see later changes to
        // the file.
        List<WorktreeArea> areas = [.. Areas(ReadRaw()).Areas.Values];
        // Ties resolve to the ordinally lowest key, and a path under no cone gives null.
        return path => LongestAreaRoot(areas, RepoPaths.Relative(path)).Holders
            .Select(a => a.Key)
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();
    }
    /// <summary>
    /// A slash in the key marks a module record even without fields; otherwise an area field must
    /// be present, and records with neither are taken as legacy keys.
    /// </summary>
    static bool IsAreaRecord(string key, Dictionary<string, JsonElement> value) =>
        key.Contains('/') || value.Keys.Any(AreaFields.Contains);

    /// <summary>
    /// Every declared area, validated in one place. Top-level keys that are
    /// not area records are kept as legacy keys, and the reserved keys are
    /// read by their own declarations.
    /// </summary>
    static WorktreeAreaMap Areas(Dictionary<string, Dictionary<string, JsonElement>>? raw)
    {
        // A missing, empty or whitespace-only file reads as null and yields the empty map rather
        // than an error.
        if (raw is null)
        {
            return WorktreeAreaMap.Empty;
        }
        // Materialized root declarations are attached as Shared to every entry built below, so all
        // areas carry the same list.
        List<string> materialized = [.. UnownedDeclarations(raw).Where(d => d.Value.Materialize).Select(d => d.Key)];
        Dictionary<string, WorktreeArea> areas = new(StringComparer.OrdinalIgnoreCase);
        List<string> legacy = [];
        // Uses are gathered across all keys before validation, because a use may name an area that
        // appears later in the file.
        List<(string App, string Where, WorktreeAreaUse Value)> declared = [];

        foreach ((string key, Dictionary<string, JsonElement> value) in raw)
        {
            // The two reserved maps are read by UnownedDeclarations and AlwaysLoadedDeclarations,
            // not as areas.
            if (key is UnownedKey or AlwaysLoadedKey)
            {
                continue;
            }
            // Any other '$' key is refused instead of falling through to the legacy keys.
            if (key.StartsWith('$'))
            {
                throw new JsonException(ConductorMessages.Text("build.scope.key.reserved", ("key", key), ("unowned", UnownedKey), ("alwaysLoaded", AlwaysLoadedKey)));
            }
            // A key with no slash and no area field is recorded as legacy and skips all area
            // checks.
            if (!IsAreaRecord(key, value))
            {
                legacy.Add(key);
                continue;
            }

            // Prefix used in every error from this area, such as worktree-scopes: 'web/ui'.
            string where = $"worktree-scopes: '{key}'";
            ValidateKey(key, where);
            // The first field outside AreaFields, in JSON order and matched ignoring case, aborts
            // the load.
            if (value.Keys.FirstOrDefault(k => !AreaFields.Contains(k)) is { } unexpected)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.area.field.unknown", ("where", where), ("field", unexpected), ("fields", string.Join(", ", AreaFields))));
            }
            // hasEntry decides whether the record builds anything; a shared value other than
            // false, or an ungated field, describes an entry and is refused without one.
            bool hasEntry = value.Keys.Any(EntryFields.Contains);
            WorktreeAreaSharing? shared = ReadShared(value, where);
            if (shared is not null && !hasEntry)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.area.shared.no.entry", ("where", where)));
            }
            // Presence alone sets the flag, whatever the JSON kind; the shape is checked later by
            // ReadUngated.
            bool ungated = TryGetField(value, UngatedField, out JsonElement ungatedElement);
            if (ungated && !hasEntry)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.area.ungated.no.entry", ("where", where), ("field", UngatedField)));
            }
            bool usesField = TryGetField(value, UsesField, out JsonElement usesElement);
            if (usesField)
            {
                // Uses belong to app keys only; a key with a slash names a module and may not
                // consume other areas.
                if (key.Contains('/'))
                {
                    throw new JsonException(ConductorMessages.Text("build.scope.area.uses.module", ("where", where)));
                }
                // Each use is tagged with the consuming key as its app and a location such as
                // worktree-scopes: 'web' uses 'core/lib' for later errors.
                declared.AddRange(ReadUses(usesElement, where).Select(u => (key, where + " uses '" + u.Area + "'", u)));
            }
            // A record must build or use something; a key with a slash and an empty object reaches
            // this error.
            if (!hasEntry && !usesField)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.area.empty", ("where", where)));
            }

            if (hasEntry)
            {
                WorktreeScopeEntry entry = ReadAreaEntry(value);
                // Ungated prefixes are checked against this entry's cone, so the entry is read
                // first.
                IReadOnlyList<WorktreeScopeUngatedPath>? ungatedPaths = ungated ? ReadUngated(ungatedElement, entry.Cone, where) : null;
                // The map ignores case, so a later key differing only in case replaces the earlier
                // area.
                areas[key] = new WorktreeArea(key, entry with { Shared = materialized, Ungated = ungatedPaths }, shared);
            }
        }
        // Runs after every area is known, because each root declaration is checked against all
        // cones.
        ValidateRootDeclarations(raw, areas);
        // Uses are validated last, against the complete area map, and come back grouped by
        // consuming app.
        return new WorktreeAreaMap(areas, ValidateUses(declared, areas)) { LegacyKeys = legacy };
    }

    /// <summary>
    /// A root declaration that is not materialized must not lie under the
    /// cone of a declared area; validation refuses such a declaration.
    /// </summary>
    static void ValidateRootDeclarations(Dictionary<string, Dictionary<string, JsonElement>> raw, IReadOnlyDictionary<string, WorktreeArea> areas)
    {
        // Only non-materialized declarations are checked; materialized ones are exempt and instead
        // reach every entry as Shared.
        foreach ((string prefix, UnownedDeclaration declaration) in UnownedDeclarations(raw).Where(d => !d.Value.Materialize))
        {
            (string? area, string? root) = areas.Values
                .SelectMany(a => a.Entry.Cone.Select(root => (Area: a.Key, Root: root)))
                .FirstOrDefault(r => RepoPaths.Covers(r.Root, prefix));
            // The first cone root found covering the prefix is named in the error, with its area
            // key and the declaration's gate.
            if (area is not null)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.unowned.under.area", ("unowned", UnownedKey), ("prefix", prefix), (UseAreaField, area), ("root", root), ("field", UngatedField), ("gate", declaration.Gate)));
            }
        }
    }

    /// <summary>
    /// The ungated paths of an area: each a repo-relative prefix inside the
    /// area's cone with the gate that stands in for its build.
    /// </summary>
    static IReadOnlyList<WorktreeScopeUngatedPath> ReadUngated(JsonElement value, IReadOnlyList<string> cone, string where)
    {
        string shape = ConductorMessages.Text("build.scope.ungated#part.shape");
        // ungated must be an object whose property names are path prefixes and whose values hold a
        // gate, for example { "src/app/gen": { "gate": "lint" } }.
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException(ConductorMessages.Text("build.scope.ungated.not.object", ("where", where), ("field", UngatedField), ("shape", shape)));
        }
        List<WorktreeScopeUngatedPath> paths = [];
        foreach (JsonProperty property in value.EnumerateObject())
        {
            // Names are relativized first, so a name that reduces to nothing is caught by the
            // check below.
            string prefix = RepoPaths.Relative(property.Name);
            string? gate = null;
            // A non-object value leaves gate null and is reported as an invalid item; inside an
            // object only a field named gate, in any case, is accepted.
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty definition in property.Value.EnumerateObject())
                {
                    if (!string.Equals(definition.Name, "gate", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new JsonException(ConductorMessages.Text("build.scope.ungated.item.field.unknown", ("where", where), ("field", UngatedField), ("item", property.Name), ("name", definition.Name)));
                    }
                    // A non-string gate becomes null and a string is trimmed, so a blank gate also
                    // fails below.
                    gate = definition.Value.ValueKind == JsonValueKind.String ? definition.Value.GetString()?.Trim() : null;
                }
            }
            if (prefix.Length == 0 || string.IsNullOrEmpty(gate))
            {
                throw new JsonException(ConductorMessages.Text("build.scope.ungated.item.invalid", ("where", where), ("field", UngatedField), ("item", property.Name), ("shape", shape)));
            }
            // The prefix must lie under one of this area's own cone roots; paths elsewhere belong
            // in the $unowned map, which the error mentions.
            if (!cone.Any(root => RepoPaths.Covers(root, prefix)))
            {
                throw new JsonException(ConductorMessages.Text("build.scope.ungated.item.outside", ("where", where), ("field", UngatedField), ("item", property.Name), ("cone", string.Join(", ", cone)), ("unowned", UnownedKey)));
            }
            paths.Add(new WorktreeScopeUngatedPath(prefix, gate));
        }
        // An empty object is refused, so a present ungated field yields at least one path.
        return paths.Count == 0
            ? throw new JsonException(ConductorMessages.Text("build.scope.ungated.empty", ("where", where), ("field", UngatedField)))
            : paths;
    }

    /// <summary>
    /// Checks every declared use: it names an existing area of another app
    /// that is marked shared, and no consumer scope gets two different
    /// default areas. Uses of the same area by one app are merged.
    /// </summary>
    static IReadOnlyDictionary<string, IReadOnlyList<WorktreeAreaUse>> ValidateUses(IEnumerable<(string App, string Where, WorktreeAreaUse Value)> declared, IReadOnlyDictionary<string, WorktreeArea> areas)
    {
        Dictionary<string, List<WorktreeAreaUse>> uses = new(StringComparer.OrdinalIgnoreCase);
        // Remembers which area each app and scope pair defaulted to, and where, so a conflict can
        // report both sides.
        Dictionary<(string App, string Scope), (string Area, string Where)> defaults = new(ScopeKeyComparer.Instance);
        foreach ((string app, string where, WorktreeAreaUse value) in declared)
        {
            // Only areas with a build entry are in the map, so naming a uses-only key fails as
            // unknown.
            if (!areas.TryGetValue(value.Area, out WorktreeArea? target))
            {
                throw new JsonException(ConductorMessages.Text("build.scope.uses.target.unknown", ("where", where), (UseAreaField, value.Area)));
            }
            // An app may not consume its own areas.
            if (string.Equals(target.App, app, StringComparison.OrdinalIgnoreCase))
            {
                throw new JsonException(ConductorMessages.Text("build.scope.uses.target.own", ("where", where), (UseAreaField, value.Area)));
            }
            // The target must report IsCommon; otherwise the error names the shared field.
            if (!target.IsCommon)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.uses.target.not.shared", ("where", where), (UseAreaField, value.Area), ("field", SharedField)));
            }
            foreach (string scope in value.DefaultFor)
            {
                // Repeating the same default for the same area is allowed; only a different area
                // for one app and scope fails. web using core/lib with defaultFor [test] and later
                // ui/kit with defaultFor [test] throws, naming core/lib and its location as prior.
                if (defaults.TryGetValue((app, scope), out (string Area, string Where) prior) && !string.Equals(prior.Area, value.Area, StringComparison.OrdinalIgnoreCase))
                {
                    throw new JsonException(ConductorMessages.Text("build.scope.uses.default.duplicate", ("where", where), ("app", app), ("scope", scope), ("prior", prior.Area), ("priorWhere", prior.Where), (UseAreaField, value.Area)));
                }
                // Stores the target's own key, so later comparisons and output use the declared
                // casing.
                defaults[(app, scope)] = (target.Key, where);
            }
            // Fetches or creates the app's list; the assignment expression also stores a new list
            // in the dictionary.
            List<WorktreeAreaUse> list = uses.TryGetValue(app, out List<WorktreeAreaUse>? existing) ? existing : uses[app] = [];
            // Two uses of one area by the same app become one entry: web using core/lib with
            // [build] and again with [test] ends as one use with [build, test].
            int index = list.FindIndex(u => string.Equals(u.Area, target.Key, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                list.Add(value with { Area = target.Key });
            }
            else
            {
                // Defaults merge without duplicates, ignoring case; the other values of the first
                // use are kept.
                list[index] = list[index] with { DefaultFor = [.. list[index].DefaultFor.Concat(value.DefaultFor).Distinct(StringComparer.OrdinalIgnoreCase)] };
            }
        }
        // Apps that declared no uses are absent from the result, which is keyed ignoring case.
        return uses.ToDictionary(l => l.Key, l => (IReadOnlyList<WorktreeAreaUse>)l.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// At most one slash and no blank or space-padded segment: 'web' and 'web/ui' pass, while
    /// 'a/b/c', 'web/' and 'web/ ui' throw.
    /// </summary>
    static void ValidateKey(string key, string where)
    {
        string[] parts = key.Split('/');
        if (parts.Length > 2 || parts.Any(p => p.Trim().Length == 0 || p != p.Trim()))
        {
            throw new JsonException(ConductorMessages.Text("build.scope.key.invalid", ("where", where)));
        }
    }
    /// <summary>
    /// Compares both tuple parts ignoring case, with a hash built from the same comparer so equal
    /// keys share a bucket.
    /// </summary>
    sealed class ScopeKeyComparer : IEqualityComparer<(string Area, string Scope)>
    {
        public static readonly ScopeKeyComparer Instance = new();

        public bool Equals((string Area, string Scope) x, (string Area, string Scope) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Area, y.Area) && StringComparer.OrdinalIgnoreCase.Equals(x.Scope, y.Scope);
        public int GetHashCode((string Area, string Scope) key) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(key.Area), StringComparer.OrdinalIgnoreCase.GetHashCode(key.Scope));
    }

    /// <summary>
    /// The inner dictionaries from ReadRaw keep keys as written, so fields are found by scanning
    /// for a case-insensitive match; the first match in enumeration order wins.
    /// </summary>
    static bool TryGetField(Dictionary<string, JsonElement> value, string name, out JsonElement element)
    {
        foreach ((string key, JsonElement field) in value)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                element = field;
                return true;
            }
        }
        element = default;
        return false;
    }

    /// <summary>
    /// Returns null both when shared is absent and when it is false, so callers cannot tell these
    /// apart.
    /// </summary>
    static WorktreeAreaSharing? ReadShared(Dictionary<string, JsonElement> value, string where)
    {
        if (!TryGetField(value, SharedField, out JsonElement shared))
        {
            return null;
        }
        switch (shared.ValueKind)
        {
            // true means shared with no label or description.
            case JsonValueKind.True:
                return WorktreeAreaSharing.Plain;

            case JsonValueKind.False:
                return null;

            // An object may carry only label and about, each a string; blank values become null,
            // so {} means shared with neither.
            case JsonValueKind.Object:
                string? label = null;
                string? about = null;
                foreach (JsonProperty element in shared.EnumerateObject())
                {
                    string? text = element.Value.ValueKind == JsonValueKind.String ? element.Value.GetString()?.Trim() : null;
                    if (element.Value.ValueKind != JsonValueKind.String)
                    {
                        throw new JsonException(ConductorMessages.Text("build.scope.shared.field.not.text", ("where", where), (SharedField, SharedField), ("name", element.Name)));
                    }
                    if (string.Equals(element.Name, SharedLabelField, StringComparison.OrdinalIgnoreCase))
                    {
                        label = NullIfEmpty(text);
                    }
                    else if (string.Equals(element.Name, SharedAboutField, StringComparison.OrdinalIgnoreCase))
                    {
                        about = NullIfEmpty(text);
                    }
                    else
                    {
                        throw new JsonException(ConductorMessages.Text("build.scope.shared.field.unknown", ("where", where), (SharedField, SharedField), ("name", element.Name), (SharedLabelField, SharedLabelField), (SharedAboutField, SharedAboutField)));
                    }
                }
                return new WorktreeAreaSharing(label, about);

            // null, numbers, strings and arrays are refused.
            default:
                throw new JsonException(ConductorMessages.Text("build.scope.shared.invalid", ("where", where), (SharedField, SharedField), (SharedLabelField, SharedLabelField), (SharedAboutField, SharedAboutField)));
        }
    }

    /// <summary>
    /// Callers pass trimmed text, so whitespace-only input arrives here empty and becomes null.
    /// </summary>
    static internal string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// uses must be a non-empty array whose items are either an area name or an object read by
    /// ReadUse.
    /// </summary>
    static IReadOnlyList<WorktreeAreaUse> ReadUses(JsonElement value, string where)
    {
        string shape = ConductorMessages.Text("build.scope.uses#part.shape");
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException(ConductorMessages.Text("build.scope.uses.not.array", ("where", where), ("field", UsesField), ("shape", shape)));
        }
        List<WorktreeAreaUse> uses = [];
        foreach (JsonElement item in value.EnumerateArray())
        {
            switch (item.ValueKind)
            {
                // A bare string names the area with no default scopes; a blank string falls
                // through to the error branch.
                case JsonValueKind.String when item.GetString()?.Trim() is { Length: > 0 } name:
                    uses.Add(new WorktreeAreaUse(name, [], UsesField));
                    break;

                case JsonValueKind.Object:
                    uses.Add(ReadUse(item, where));
                    break;

                default:
                    throw new JsonException(ConductorMessages.Text("build.scope.uses.item.invalid", ("where", where), ("field", UsesField), ("shape", shape)));
            }
        }
        // An empty array is refused rather than read as no uses.
        return uses.Count == 0 ? throw new JsonException(ConductorMessages.Text("build.scope.uses.empty", ("where", where), ("field", UsesField))) : uses;
    }

    /// <summary>
    /// Reads area and defaultFor, matching names ignoring case; any other field throws.
    /// </summary>
    static WorktreeAreaUse ReadUse(JsonElement item, string where)
    {
        string? area = null;
        List<string>? returns = null;
        foreach (JsonProperty element in item.EnumerateObject())
        {
            if (string.Equals(element.Name, UseAreaField, StringComparison.OrdinalIgnoreCase))
            {
                area = element.Value.ValueKind == JsonValueKind.String ? element.Value.GetString()?.Trim() : null;
            }
            else if (string.Equals(element.Name, UseDefaultForField, StringComparison.OrdinalIgnoreCase))
            {
                // Non-string entries become empty strings and a non-array value becomes one empty
                // string, so both are reported by the invalid-default check below instead of being
                // dropped.
                returns = element.Value.ValueKind == JsonValueKind.Array
                        ? [.. element.Value.EnumerateArray().Select(s => s.ValueKind == JsonValueKind.String ? s.GetString()?.Trim() ?? "" : "")]
                        : [""];
            }
            else
            {
                throw new JsonException(ConductorMessages.Text("build.scope.uses.item.field.unknown", ("where", where), ("field", UsesField), ("name", element.Name), ("areaField", UseAreaField), ("defaultField", UseDefaultForField)));
            }
        }
        // A missing, non-string or blank area is refused.
        if (string.IsNullOrEmpty(area))
        {
            throw new JsonException(ConductorMessages.Text("build.scope.uses.item.area.missing", ("where", where), ("field", UsesField), ("areaField", UseAreaField)));
        }
        // The object form must list at least one default scope and none may be blank; duplicates
        // are dropped ignoring case, so [build, Build] keeps build.
        return returns is null || returns.Count == 0
            ? throw new JsonException(ConductorMessages.Text("build.scope.uses.item.default.missing", ("where", where), ("field", UsesField), (UseAreaField, area)))
            : returns.Any(r => r.Length == 0)
            ? throw new JsonException(ConductorMessages.Text("build.scope.uses.item.default.invalid", ("where", where), ("field", UsesField), (UseAreaField, area), ("defaultField", UseDefaultForField)))
            : new WorktreeAreaUse(area, [.. returns.Distinct(StringComparer.OrdinalIgnoreCase)], UsesField);
    }

    /// <summary>
    /// Keeps only entry fields, so ungated, shared and uses never reach the payload type.
    /// </summary>
    static WorktreeScopeEntry ReadAreaEntry(Dictionary<string, JsonElement> value)
    {
        Dictionary<string, JsonElement> entryFields = value
            .Where(f => EntryFields.Contains(f.Key))
            .ToDictionary(f => f.Key, f => f.Value);
        // Round-trips through a JsonElement so the filtered fields bind to ScopeEntryPayload with
        // the Web options, which match names ignoring case.
        ScopeEntryPayload payload = JsonSerializer.Deserialize<ScopeEntryPayload>(JsonSerializer.SerializeToElement(entryFields, Json), Json)!;
        WorktreeScopeEntry entry = Materialize(payload);
        // Closure paths already under a cone root are dropped: cone [src/app] with closure
        // [src/app/lib, shared/x] keeps only shared/x.
        return entry with { Closure = [.. entry.Closure.Where(c => !entry.Cone.Any(root => RepoPaths.Covers(root, c)))] };
    }

    /// <summary>
    /// Binds git to run inside the clone and delegates; a missing directory is reported as a
    /// failure without starting git.
    /// </summary>
    public async static Task<HeadReading> ReadAtHeadAsync(IProcessRunner processRunner, string clonePath, string scopesFileName, CancellationToken ct)
    {
        if (!Directory.Exists(clonePath))
        {
            return new HeadReading(null, CodedText.Of("scope.head.directory.missing", ConductorMessages.Text("build.scope.head.directory.missing")));
        }
        return await ReadAtHeadAsync((args, token) => processRunner.RunAsync("git", args, clonePath, null, null, null, token), clonePath, scopesFileName, ct);
    }


    /// <summary>
    /// The one HEAD reading, over a git invocation already bound to its tree.
    /// </summary>
    public async static Task<HeadReading> ReadAtHeadAsync(Func<IReadOnlyList<string>, CancellationToken, Task<ProcessResult>> git, string label, string scopesFileName, CancellationToken ct)
    {
        // Lists the file at HEAD first, so a file absent from the commit is told apart from a
        // failing command.
        ProcessResult list = await git(["ls-tree", "--name-only", "HEAD", "--", scopesFileName], ct);
        if (!list.Success)
        {
            return new HeadReading(null, CodedText.Of("scope.head.list.failed", $"git ls-tree exit {list.ExitCode}: {list.Stderr.Trim()}", ("exitCode", list.ExitCode), ("stderr", list.Stderr.Trim())));
        }
        // No output means the file is not in HEAD: both File and FailureText are null, which is
        // not a failure.
        if (list.Stdout.Trim().Length == 0)
        {
            return new HeadReading(null, null);
        }
        // git show addresses tree paths with forward slashes, so backslashes in the name are
        // converted; ls-tree above takes the name unchanged as a pathspec.
        ProcessResult shown = await git(["show", "HEAD:" + scopesFileName.Replace('\\', '/')], ct);
        // On success the instance gets the output as content and a Path of the form
        // label@HEAD:name, so nothing is read from disk; the raw text is returned too.
        return shown.Success
            ? new HeadReading(new WorktreeScopesFile($"{label}@HEAD:{scopesFileName}", shown.Stdout), null, shown.Stdout)
            : new HeadReading(null, CodedText.Of("scope.head.show.failed", $"git show exit {shown.ExitCode}: {shown.Stderr.Trim()}", ("exitCode", shown.ExitCode), ("stderr", shown.Stderr.Trim())));
    }

    /// <summary>
    /// Every outcome sets exactly one of File and FailureText, except a file absent at HEAD, where
    /// both are null.
    /// </summary>
    public sealed record HeadReading(WorktreeScopesFile? File, CodedText? FailureText, string? Text = null)
    {
        /// <summary>
        /// Plain message text of the failure, or null.
        /// </summary>
        public string? Failure => FailureText?.Text;
    }

    /// <summary>
    /// Single-set form of OwnEach; its result list has one element.
    /// </summary>
    public WorktreeScopeOwnership Own(IEnumerable<string> paths, IBuildTreeView tree)
    {
        return OwnEach([paths], tree)[0];
    }

    /// <summary>
    /// Several file sets, one ownership derivation: the build graphs, the
    /// root declarations and the areas are read once and each set is placed
    /// against them.
    /// </summary>
    public IReadOnlyList<WorktreeScopeOwnership> OwnEach(IReadOnlyList<IEnumerable<string>> pathSets, IBuildTreeView tree)
    {
        // Read once, so every path set is placed against the same parse.
        Dictionary<string, Dictionary<string, JsonElement>>? raw = ReadRaw();
        (List<WorktreeScopeMatch> candidates, List<List<BuildStepClaim>> claims) = Graphs(raw, tree);
        IReadOnlyDictionary<string, UnownedDeclaration> gates = UnownedDeclarations(raw);
        List<WorktreeArea> areas = [.. Areas(raw).Areas.Values];
        return [.. pathSets.Select(paths => Own(paths, candidates, claims, gates, areas))];
    }

    /// <summary>
    /// Per candidate, selected marks the steps a set touches and reads lists the paths that pulled
    /// in the whole candidate. A path no candidate takes is reported as declared when an ungated
    /// prefix or a $unowned root covers it, and otherwise as uncovered.
    /// </summary>
    static WorktreeScopeOwnership Own(IEnumerable<string> paths, List<WorktreeScopeMatch> candidates, List<List<BuildStepClaim>> claims, IReadOnlyDictionary<string, UnownedDeclaration> gates, IReadOnlyCollection<WorktreeArea> areas)
    {
        // Plan is non-null here because Graphs keeps only records that have one.
        bool[][] selected = [.. candidates.Select(c => new bool[c.Entry.Plan!.Steps.Count])];
        List<string>[] reads = [.. candidates.Select(_ => new List<string>())];
        List<string> uncovered = [];
        List<WorktreeScopeDeclaredPath> declared = [];
        // Paths are relativized, empty ones dropped and duplicates removed ignoring case before
        // placement.
        foreach (string path in paths.Select(RepoPaths.Relative).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            (int rootLength, IReadOnlyList<WorktreeArea> holders) = LongestAreaRoot(areas, path);
            (WorktreeArea Area, WorktreeScopeUngatedPath? Ungated) = holders
                .Select(a => (Area: a, Ungated: a.Entry.UngatedOf(path)))
                .Where(u => u.Ungated is not null)
                .OrderByDescending(u => u.Ungated!.Prefix.Length)
                .FirstOrDefault();
            // Ungated, chosen above as the longest ungated prefix among the deepest areas, keeps
            // the path off every surface; placed records whether any candidate took it.
            bool placed = false;
            // claims[i] was built from these same steps, so its indexes line up with steps.
            for (int i = 0; i < candidates.Count; i++)
            {
                bool build = false;
                IReadOnlyList<BuildStepSpec> steps = candidates[i].Entry.Plan!.Steps;
                for (int j = 0; j < claims[i].Count; j++)
                {
                    // A step that reads the path is selected and places the path, but does not
                    // count as a build claim for the surface rules below.
                    if (steps[j].ReadsPath(path))
                    {
                        selected[i][j] = true;
                        placed = true;
                    }
                    // A claim by the step's build graph selects the step and marks the path as
                    // built by this candidate.
                    if (!claims[i][j].Claims(path)) continue;
                    selected[i][j] = true;
                    build = true;
                }
                bool surface = OnSurface(candidates[i], path, rootLength, Ungated is not null);
                // On the surface with no claiming step, every step of the candidate is selected
                // and the path is kept as a read.
                if (surface && !build)
                {
                    System.Array.Fill(selected[i], true);
                    reads[i].Add(path);
                }
                else if (surface)
                {
                    // On the surface and claimed: steps whose claims are incomplete are selected
                    // as well as the claiming step.
                    for (int j = 0; j < claims[i].Count; j++) selected[i][j] |= !claims[i][j].IsComplete;
                }
                // A path counts as placed by a read, a build claim or a surface hit in any
                // candidate.
                placed |= build || surface;
            }
            // A placed path is not also reported as declared or uncovered.
            if (placed) continue;
            // Ungated paths inside an area are recorded with their prefix, gate and area key.
            if (Ungated is not null)
            {
                declared.Add(new WorktreeScopeDeclaredPath(path, Ungated.Prefix, Ungated.Gate, Area.Key));
                continue;
            }
            (string? root, UnownedDeclaration? declaration) = gates
                .Where(g => RepoPaths.Covers(g.Key, path))
                .OrderByDescending(g => g.Key.Length)
                .FirstOrDefault();
            // Otherwise the longest $unowned prefix covering the path supplies the gate; with no
            // covering prefix the path is uncovered.
            if (root is null)
            {
                uncovered.Add(path);
            }
            else
            {
                declared.Add(new WorktreeScopeDeclaredPath(path, root, declaration!.Gate));
            }
        }
        List<WorktreeScopeOwner> owners = [];
        for (int i = 0; i < candidates.Count; i++)
        {
            IReadOnlyList<BuildStepSpec> steps = candidates[i].Entry.Plan!.Steps;
            List<int> selectedSteps = [.. Enumerable.Range(0, steps.Count).Where(j => selected[i][j])];
            // Candidates with no selected step are left out of the owners.
            if (selectedSteps.Count == 0) continue;
            // Each incomplete selected step gives a line of its path, a colon, then its gaps
            // joined with semicolons.
            List<string> gaps = [.. selectedSteps.Where(j => !claims[i][j].IsComplete).Select(j => steps[j].Path + ": " + string.Join("; ", claims[i][j].Gaps)).Distinct()];
            owners.Add(new WorktreeScopeOwner(candidates[i], [.. selectedSteps.Select(j => steps[j])], gaps, reads[i]));
        }
        return new WorktreeScopeOwnership(owners, uncovered, declared);
    }

    /// <summary>
    /// Owned roots put a path on a record's surface only when the covering root is at least as long
    /// as the deepest area cone over the path. With an area cone src/app (7), a record owning src
    /// (3) does not take src/app/x.cs; with no covering area the depth is -1 and any owned root
    /// qualifies.
    /// </summary>
    static bool OnSurface(WorktreeScopeMatch record, string path, int rootLength, bool ungated) => !ungated &&
        record.Entry.Owned.Any(root =>
            RepoPaths.Covers(root, path)
            && RepoPaths.Relative(root).Length >= rootLength);

    public WorktreeScopeCoverage? Coverage(IBuildTreeView tree)
    {
        // `null` is an absent inspection source, not a graph without nodes.
        // A known empty tree still reports its known coverage, zero.
        if (tree.Files is not { } files) return null;
        Dictionary<string, Dictionary<string, JsonElement>>? raw = ReadRaw();
        // All claims of all candidates, flattened; a claim shared by several records appears once
        // per record, hence the count by reference at the end.
        List<BuildStepClaim> steps = [.. Graphs(raw, tree).Claims.SelectMany(c => c)];
        // Prefixes that count as covered without a build: every $unowned root plus every area's
        // ungated prefixes.
        List<string> declared = [.. UnownedDeclarations(raw).Keys.Concat(Areas(raw).Areas.Values.SelectMany(a => a.Entry.Ungated ?? Array.Empty<WorktreeScopeUngatedPath>()).Select(u => u.Prefix))];
        List<string> projects = [.. files.Where(IsProjectManifest).Distinct(StringComparer.OrdinalIgnoreCase)];
        // A project is uncovered when no step claims it and no declared prefix covers it.
        List<string> uncovered = [.. projects.Where(p => !steps.Any(s => s.Claims(p)) && !declared.Any(d => RepoPaths.Covers(d, p)))];
        // Every other project is covered and blocks grouping above it.
        List<string> blocked = [.. projects.Except(uncovered, StringComparer.OrdinalIgnoreCase)];
        // Uncovered projects group under their highest ancestor directory holding no covered
        // project, or stand alone. With tools/a/a.csproj and tools/b/b.csproj uncovered and
        // tools/c/c.csproj covered, tools is blocked and the groups are tools/a and tools/b;
        // without tools/c, both fall under tools with count 2.
        List<WorktreeScopeCoverageGroup> groups = [.. uncovered
            .GroupBy(p => Ancestors(p).FirstOrDefault(d => !blocked.Any(b => RepoPaths.Covers(d, b))) ?? p, StringComparer.OrdinalIgnoreCase)
            .Select(g => new WorktreeScopeCoverageGroup(g.Key, g.Count())).OrderBy(g => g.Path, StringComparer.OrdinalIgnoreCase)];
        // Uncovered projects whose role BuildSizeReport reports as Test, sorted.
        List<string> trees = [.. uncovered.Where(p => BuildSizeReport.RoleOf(p) == BuildFileRole.Test).Order(StringComparer.OrdinalIgnoreCase)];
        // Incomplete steps are counted by distinct claim object, so a step shared between records
        // counts once.
        return new WorktreeScopeCoverage(groups, uncovered.Count, steps.Where(s => !s.IsComplete).Distinct(ReferenceEqualityComparer.Instance).Count(), trees);
    }

    /// <summary>
    /// The step coverage of every record with a build plan: the projects each
    /// step claims, and the projects on the record's surface that no step
    /// claims. `null` when the tree's files cannot be read.
    /// </summary>
    public IReadOnlyList<WorktreeScopeRecordSteps>? StepCoverage(IBuildTreeView tree)
    {
        // Null when the tree cannot list its files, as in Coverage.
        if (tree.Files is not { } files) return null;
        Dictionary<string, Dictionary<string, JsonElement>>? raw = ReadRaw();
        (List<WorktreeScopeMatch> candidates, List<List<BuildStepClaim>> claims) = Graphs(raw, tree);
        List<WorktreeArea> areas = [.. Areas(raw).Areas.Values];
        List<string> projects = [.. files.Where(IsProjectManifest).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];
        // For each project, the deepest cone depth and whether an ungated prefix in those areas
        // covers it, computed once and reused for every candidate.
        Dictionary<string, (int Depth, bool Ungated)> roots = projects.ToDictionary(p => p, p =>
        {
            (int depth, IReadOnlyList<WorktreeArea> holders) = LongestAreaRoot(areas, p);
            return (depth, holders.Any(a => a.Entry.UngatedOf(p) is not null));
        }, StringComparer.OrdinalIgnoreCase);
        return [.. candidates.Select((record, i) =>
            {
                List<WorktreeScopeStepCoverage> each = [.. record.Entry.Plan!.Steps
                    .Select((step, j) => new WorktreeScopeStepCoverage(step, claims[i][j], [.. projects.Where(claims[i][j].Claims)]))];
                // Surface projects of this record that none of its own steps claim; claims from
                // other records do not count here.
                List<string> uncovered = [.. projects.Where(p =>
                        OnSurface(record, p, roots[p].Depth, roots[p].Ungated)
                        && !claims[i].Any(c => c.Claims(p)))];
                return new WorktreeScopeRecordSteps(record, each, uncovered);
            })];
    }

    /// <summary>
    /// The files outside every area cone, grouped under their highest
    /// directory that holds no cone root, each with the gate of the covering
    /// root declaration and the always-loaded surface that covers it.
    /// </summary>
    public IReadOnlyList<WorktreeScopeOutsidePath>? OutsideRoots(IBuildTreeView tree)
    {
        if (tree.Files is not { } files) return null;
        Dictionary<string, Dictionary<string, JsonElement>>? raw = ReadRaw();
        // Every cone root across all areas, relativized, non-empty and distinct.
        List<string> roots = [.. Areas(raw).Areas.Values.SelectMany(a => a.Entry.Cone).Select(RepoPaths.Relative).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];
        IReadOnlyDictionary<string, UnownedDeclaration> gates = UnownedDeclarations(raw);
        IReadOnlyList<AlwaysLoadedSurface> surfaces = AlwaysLoadedDeclarations(raw);
        // Files under no cone root group under their highest ancestor directory holding no root,
        // or stand alone. With root src/app and files src/tool.cs, docs/a.md and docs/b.md, docs
        // holds two files while src/tool.cs stands alone, since src contains the root.
        return [.. files
            .Select(RepoPaths.Relative)
            .Where(f => f.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(f => !roots.Any(r => RepoPaths.Covers(r, f)))
            .GroupBy(f => Ancestors(f).FirstOrDefault(dir => !roots.Any(r => RepoPaths.Covers(dir, r))) ?? f, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // True when the key is a directory standing for several files or for one file
                // below it; false when the key is the file itself.
                bool grouped = g.Count() > 1 || !string.Equals(g.Key, g.First(), StringComparison.OrdinalIgnoreCase);
                // The longest $unowned prefix covering the group key gives the gate, or null when
                // none does.
                string? gate = gates
                    .Where(d => RepoPaths.Covers(d.Key, g.Key))
                    .OrderByDescending(d => d.Key.Length)
                    .Select(d => d.Value.Gate)
                    .FirstOrDefault();
                // The same rule picks the always-loaded surface, matched on the group key.
                string? surface = surfaces
                    .Where(s => RepoPaths.Covers(s.Prefix, g.Key))
                    .OrderByDescending(s => s.Prefix.Length)
                    .Select(s => s.Surface)
                    .FirstOrDefault();
                return new WorktreeScopeOutsidePath(g.Key, grouped, g.Count(), gate, surface);
            })
            .OrderBy(p => p.Path, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Yields each proper ancestor from the top down: a/b/c.cs gives a, then a/b; a single-segment
    /// path yields nothing, so the callers fall back to the path itself.
    /// </summary>
    static IEnumerable<string> Ancestors(string path)
    {
        string[] parts = RepoPaths.Relative(path).Split('/');
        for (int i = 1; i < parts.Length; i++) yield return string.Join('/', parts[..i]);
    }

    /// <summary>
    /// The whole-file analysis step for every record that declares a valid
    /// build: one claim set and one candidate list per graph, sorted by record
    /// key, shared by ownership and the coverage summary.
    /// </summary>
    static (List<WorktreeScopeMatch> Candidates, List<List<BuildStepClaim>> Claims) Graphs(Dictionary<string, Dictionary<string, JsonElement>>? raw, IBuildTreeView tree)
    {
        // One record per declared graph; a step shared by several records
        // is claimed once.
        List<WorktreeScopeMatch> candidates = [.. Records(raw).Where(m => m.Entry.Plan is not null).OrderBy(m => m.Key, StringComparer.OrdinalIgnoreCase)];
        // Claims are cached by step identity across records, so each graph is claimed against the
        // tree once.
        Dictionary<string, BuildStepClaim> graphs = new(StringComparer.OrdinalIgnoreCase);
        List<List<BuildStepClaim>> claims = [.. candidates.Select(c => c.Entry.Plan!.Steps.Select(step =>
        {
            // Build and test of one dotnet project share a key such as dotnet:src/app/app.csproj;
            // other kinds key on their own name.
            string key = $"{(step.Kind is BuildStepKind.DotnetBuild or BuildStepKind.DotnetTest ? "dotnet" : step.Kind)}:{step.Path}";
            // A later record's step with the same key reuses this claim object, which Coverage
            // then counts by reference.
            if (!graphs.TryGetValue(key, out BuildStepClaim? claim)) graphs[key] = claim = BuildStepGraph.Claim(step, tree);
            return claim;
        }).ToList())];
        return (candidates, claims);
    }

    /// <summary>
    /// Parses the constructor's content, or the file at Path when none was given; null means no
    /// file or only whitespace. Each top-level value must be a JSON object to fit the dictionary
    /// type, or the deserializer throws.
    /// </summary>
    Dictionary<string, Dictionary<string, JsonElement>>? ReadRaw()
    {
        if (content is null && !File.Exists(Path)) return null;
        string text = content ?? File.ReadAllText(Path);
        return string.IsNullOrWhiteSpace(text)
            ? null
            : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(text, Json);
    }

    /// <summary>
    /// One $unowned entry: its trimmed gate, whether it is materialized into every area entry, and
    /// whether its prefix names a directory.
    /// </summary>
    sealed record UnownedDeclaration(string Gate, bool Materialize, bool IsDirectory);

    /// <summary>
    /// Keys are relativized and compared ignoring case, so two spellings of one prefix keep the
    /// later entry.
    /// </summary>
    static IReadOnlyDictionary<string, UnownedDeclaration> UnownedDeclarations(Dictionary<string, Dictionary<string, JsonElement>>? raw)
    {
        Dictionary<string, UnownedDeclaration> declared = new(StringComparer.OrdinalIgnoreCase);
        if (raw is null || !raw.TryGetValue(UnownedKey, out Dictionary<string, JsonElement>? paths)) return declared;
        foreach ((string prefix, JsonElement value) in paths)
        {
            // The value must be an object with a string gate; the property lookup on JsonElement
            // matches the name exactly.
            string? gate = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("gate", out JsonElement element) && element.ValueKind == JsonValueKind.String
                ? element.GetString()?.Trim()
                : null;
            string key = RepoPaths.Relative(prefix);
            if (string.IsNullOrEmpty(gate) || key.Length == 0) throw new JsonException(ConductorMessages.Text("build.scope.unowned.invalid", ("unowned", UnownedKey), ("prefix", prefix)));
            // The flags are computed from the spelling as written, since a trailing slash is one
            // way to mark a directory.
            declared[key] = new UnownedDeclaration(gate, Materializes(prefix, key, value), DeclaredDirectory(prefix, key));
        }
        return declared;
    }

    /// <summary>
    /// The materialize flag is optional and false when absent; it must be a JSON boolean, and true
    /// is allowed only on a directory prefix.
    /// </summary>
    static bool Materializes(string prefix, string key, JsonElement value)
    {
        if (!value.TryGetProperty("materialize", out JsonElement materialize)) return false;
        if (materialize.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new JsonException(ConductorMessages.Text("build.scope.unowned.materialize.invalid", ("unowned", UnownedKey), ("prefix", prefix)));
        }
        if (materialize.ValueKind == JsonValueKind.True && !DeclaredDirectory(prefix, key))
        {
            throw new JsonException(ConductorMessages.Text("build.scope.unowned.materialize.file", ("unowned", UnownedKey), ("prefix", prefix)));
        }
        return materialize.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// A trailing slash or backslash, or a last segment without an extension, marks a directory:
    /// tools/ and tools/gen are directories, and tools/run.sh is a file unless written
    /// tools/run.sh/.
    /// </summary>
    static bool DeclaredDirectory(string prefix, string key) =>
        prefix.Trim().Replace('\\', '/').EndsWith('/') || !System.IO.Path.HasExtension(key);

    /// <summary>
    /// The shape the entry fields bind to; absent lists stay null until Materialize replaces them.
    /// </summary>
    sealed record ScopeEntryPayload(List<string>? Cone, string? Build, List<string>? Closure, List<BuildPlan.StepPayload>? Steps = null);

    /// <summary>
    /// Unlike root declarations, surfaces are kept as a list in file order, so repeated prefixes
    /// are all retained; each needs a string surface and a non-empty relative prefix.
    /// </summary>
    static IReadOnlyList<AlwaysLoadedSurface> AlwaysLoadedDeclarations(Dictionary<string, Dictionary<string, JsonElement>>? raw)
    {
        if (raw is null || !raw.TryGetValue(AlwaysLoadedKey, out Dictionary<string, JsonElement>? paths)) return [];
        List<AlwaysLoadedSurface> declared = [];
        foreach ((string prefix, JsonElement value) in paths)
        {
            string? surface = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("surface", out JsonElement element) && element.ValueKind == JsonValueKind.String
                ? element.GetString()?.Trim()
                : null;
            string key = RepoPaths.Relative(prefix);
            if (string.IsNullOrEmpty(surface) || key.Length == 0) throw new JsonException(ConductorMessages.Text("build.scope.always.loaded.invalid", ("alwaysLoaded", AlwaysLoadedKey), ("prefix", prefix)));
            declared.Add(new AlwaysLoadedSurface(key, surface));
        }
        return declared;
    }

    /// <summary>
    /// A build project or a `package.json` file.
    /// </summary>
    public static bool IsProjectManifest(string path) => BuildStepGraph.IsProject(path)
        || BuildStepGraph.FileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Missing cone or closure lists become empty, a blank build becomes null, and only a non-empty
    /// steps list yields a plan; records without a plan are left out of Graphs.
    /// </summary>
    static WorktreeScopeEntry Materialize(ScopeEntryPayload payload)
    {
        List<string> cone = payload.Cone ?? [];
        string? build = string.IsNullOrWhiteSpace(payload.Build) ? null : payload.Build.Trim();
        List<string> closure = payload.Closure ?? [];
        List<BuildPlan.StepPayload>? steps = payload.Steps;
        return new WorktreeScopeEntry(cone, build, closure, steps is { Count: > 0 } ? BuildPlan.Parse(steps) : null);
    }
}
