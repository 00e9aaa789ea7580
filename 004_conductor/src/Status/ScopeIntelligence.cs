using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Measures how a repo's build steps divide it into code areas.
/// Steps whose reads never reach each other mark the record as wide.
/// </summary>
public static class ScopeCodeAreas
{
    /// <summary>
    /// Steps that touch different project roots but never reach each
    /// other's root belong to different areas, and one record holding
    /// them all makes every one of those areas' edits look like each
    /// other's trouble.
    /// </summary>
    public static WideResult Wide(WorktreeScopeRecordSteps measured) {
        var cone = measured.Record.Entry.Cone;
        if (cone.Count < 2) return new WideResult(null, null);
        var unmeasured = new List<string>();
        var byRoot = new Dictionary<string, List<WorktreeScopeStepCoverage>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var step in measured.Steps) {
            var root = cone.Where(c => RepoPaths.Covers(c, step.Step.Path))
                .MaxBy(c => c.Length);
            if (root is null) {
                unmeasured.Add(Name(step.Step));
                continue;
            }
            if (!byRoot.TryGetValue(root, out var at))
                byRoot[root] = at = [];
            at.Add(step);
        }
        var roots = cone.Where(byRoot.ContainsKey)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (roots.Count < 2) return new WideResult(null, null);
        var reads = roots.ToDictionary(r => r, r => {
                var read = byRoot[r].SelectMany(s => s.Claim.Roots)
                    .Select(claimed => cone.Where(
                        c => RepoPaths.Covers(c, claimed)).MaxBy(c => c.Length))
                    .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                return cone.Where(entry => read.Contains(entry)
                        && !string.Equals(entry, r, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            },
            StringComparer.OrdinalIgnoreCase);
        var component = roots.ToDictionary(r => r, r => r, StringComparer.OrdinalIgnoreCase);
        string Find(string r) => component[r] == r ? r : component[r] = Find(component[r]);
        foreach (var from in roots)
            foreach (var to in reads[from].Where(byRoot.ContainsKey)) {
                component[Find(from)] = Find(to);
            }
        if (roots.Select(Find).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
            return new WideResult(null, null);
        var incomplete = roots.SelectMany(r => byRoot[r])
            .Where(s => !s.Claim.IsComplete).Select(s => Name(s.Step)).ToList();
        if (incomplete.Count > 0)
            return new WideResult(null,
                "grafi eksik adim var (" + string.Join(", ", incomplete) + "): gruplar arasi bag olculemedi");
        var shared = cone.Where(e => !byRoot.ContainsKey(e)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(entry => new ScopeSharedRoot(entry,
                [..roots.Where(r => reads[r].Contains(entry, StringComparer.OrdinalIgnoreCase))]))
            .Where(s => s.ReadBy.Count >= 2).ToList();
        return new WideResult(new ScopeWideRecord(measured.Record.Key, [..roots.Select(r => new ScopeStepGroup(r,
            [..byRoot[r].Select(s => Name(s.Step))], reads[r]))], shared, unmeasured), null);
    }

    /// <param name="Unmeasured">Why the spread could not be read, when it
    /// could not be.</param>
    public sealed record WideResult(ScopeWideRecord Wide, string Unmeasured);

    /// <summary>
    /// A record's build steps measured against the code and the graphs,
    /// with the reason when measuring them is not possible.
    /// </summary>
    public sealed record Measured(
        IReadOnlyList<WorktreeScopeRecordSteps> Steps,
        CodedText UnmeasuredText)
    {
        public static readonly Measured None = new([], null);
        public string Unmeasured => UnmeasuredText?.Text;
    }

    /// <summary>
    /// The record's build steps against the HEAD tree and the code
    /// graphs, with the reason when measuring them is not possible.
    /// </summary>
    public static Measured Measure(WorktreeScopesFile file, IBuildTreeView tree,
            string subject, List<StatusInfo> info) {
        if (tree.Files is null)
            return new Measured([], CodedText.Of("scope.area.steps.tree.unread",
                "HEAD agaci okunamadi (" + tree.FilesAbsence + "); build adimlari OLCULEMEDI",
                ("absence", tree.FilesAbsence)));
        try {
            return new Measured(file.StepCoverage(tree) ?? [], null);
        }
        catch (Exception exception) when (Diagnostics.ExpectedFailures.IsExpected(exception)) {
            info.Add(new StatusInfo("kod-alani-olculemedi",
                subject + ": adim graflari OLCULEMEDI (" + exception.Message + ")"));
            return new Measured([], CodedText.Of("scope.area.steps.graphs.unread",
                "adim graflari okunamadi (" + exception.Message + "); build adimlari OLCULEMEDI",
                ("error", exception.Message)));
        }
    }

    /// <summary>
    /// One suggestion for each wide record, plus an info entry for each
    /// record whose spread could not be measured.
    /// </summary>
    public static IReadOnlyList<ScopeSuggestion> WideSuggestions(
            string project, string checkoutPath, Measured measured, List<StatusInfo> info) {
        var suggestions = new List<ScopeSuggestion>();
        foreach (var record in measured.Steps) {
            var (wide, unmeasured) = Wide(record);
            if (unmeasured is not null) {
                info.Add(new StatusInfo("genis-kayit-olculemedi",
                    $"{project} klonu {checkoutPath}: {record.Record.Key} {unmeasured}"));
                continue;
            }
            if (wide is null) continue;
            var detail = $"{wide.Record}: build adimlari birbirine baglanmayan {wide.Groups.Count} yazma alani girisine dagiliyor";
            suggestions.Add(new ScopeSuggestion("genis-kayit",
                project, checkoutPath, detail, [], wide) {
                    Message = ScopeText.Of("scope.offer.wide", detail,
                        ("record", wide.Record), ("groups", wide.Groups.Count))
                });
        }
        return suggestions;
    }

    /// <summary>
    /// One record's build steps as recorded, with their projects when the
    /// graph is complete and the gaps when it is not.
    /// </summary>
    public static IReadOnlyList<ScopeRecordStep> Steps(WorktreeScopeRecordSteps measured)
        => [..measured.Steps.Select(s => new ScopeRecordStep(
            s.Step.Kind == BuildStepKind.NpmScript ? "npm-script" : s.Step.Label,
            s.Step.Path, s.Step.Script,
            s.Claim.IsComplete ? s.Projects : null,
            s.Claim.IsComplete ? null : "grafi eksik: " + string.Join("; ", s.Claim.Gaps))
        {
            UnmeasuredCode = s.Claim.IsComplete ? null : "scope.area.step.graph.incomplete",
            UnmeasuredParts = s.Claim.IsComplete ? null :
                [..s.Claim.GapTexts.Select(g => g.Part("gaps"))]
        })];

    static string Name(BuildStepSpec step) => step.Label + ":" + step.Path;
}
