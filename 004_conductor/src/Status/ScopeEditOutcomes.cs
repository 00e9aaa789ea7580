/*
 * Compares the scopes manifest before and after an edit and reports which records changed. Both
 * texts are parsed into views keyed case-insensitively by record name: one view per area and one
 * per use of an area by an app. Keys from both sides are merged, the edited record is left out,
 * and each remaining key is classed as added, removed or changed by comparing fingerprints. If the
 * base fails to parse, the outcome has an empty affected list and an unmeasured note.
 */
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Status;

public sealed record ScopeRecordView(
    string Record,
    string? SameAs,
    IReadOnlyList<string> Cone,
    IReadOnlyList<string> Closure,
    IReadOnlyList<string> Materialized,
    IReadOnlyList<string> Steps)
{
    public bool Common { get; init; }
    public string? Label { get; init; }
    public string? About { get; init; }
};

public sealed record ScopeRecordChange(
    string Record,
    string Change,
    ScopeRecordView? After,
    bool OutOfScope = false);

public sealed record ScopeEditOutcome(
    ScopeRecordView Record,
    IReadOnlyList<ScopeRecordChange> Affected,
    ScopeText ApplyNoteText,
    ScopeText? AffectedUnmeasuredText = null)
{
    public string ApplyNote => ApplyNoteText.Text;
    public string? AffectedUnmeasured => AffectedUnmeasuredText?.Text;

    public ScopeStepOutcome? Step { get; init; }
}

public static class ScopeEditOutcomes
{
    public static ScopeEditOutcome Of(string baseText, string resultText, string? record, string scopesFile)
    {
        // The result is parsed outside the try, so a JsonException from it reaches the caller
        // instead of producing an unmeasured outcome.
        var after = Views(new WorktreeScopesFile("sonuc", resultText));
        var hedef = record is not null ? after.GetValueOrDefault(record) : null;
        IReadOnlyDictionary<string, ScopeRecordView> before;
        try
        {
            before = Views(new WorktreeScopesFile("taban", baseText));
        }
        catch (System.Text.Json.JsonException ex)
        {
            return new ScopeEditOutcome(hedef, Array.Empty<ScopeRecordChange>(), ApplyNote(scopesFile),
                ScopeText.Of("scope.outcome.affected.unmeasured",
                    $"taban manifest cozulemedi ({ex.Message}); etkilenen kayitlar OLCULEMEDI",
                    ("error", ex.Message)));
        }
        // The edited record is left out because it is returned as the outcome's Record, and the
        // keys are sorted case-insensitively so the list order is stable.
        var diff = before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase)
            .Where(key => !string.Equals(key, record, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(key =>
            {
                var valueBefore = before.GetValueOrDefault(key);
                var valueAfter = after.GetValueOrDefault(key);
                // Returning null marks a key as unchanged, and OfType below drops it.
                if (valueBefore is null) return valueAfter is null ? null : new ScopeRecordChange(key, "eklendi", valueAfter);
                if (valueAfter is null) return new ScopeRecordChange(key, "silindi", null);
                return Fingerprint(valueBefore) == Fingerprint(valueAfter) ? null : new ScopeRecordChange(key, "degisti", valueAfter);
            })
            .OfType<ScopeRecordChange>()
            .ToList();
        return new ScopeEditOutcome(hedef, diff, ApplyNote(scopesFile));
    }

    private static ScopeText ApplyNote(string scopesFile) => ScopeText.Of(
        "scope.outcome.apply.nobuild",
        $"Uygula {scopesFile} degisimini klonun ana dalina commit'ler; build ve kabul kapisi kosmaz.", ("file", scopesFile));

    private static IReadOnlyDictionary<string, ScopeRecordView> Views(WorktreeScopesFile file)
    {
        var areas = file.LoadAreas();
        return areas.Areas.Values.Select(a => View(a.Key, a.Entry) with
            {
                Common = a.IsCommon,
                Label = a.Sharing?.Label,
                About = a.Sharing?.About,
            })
            .Concat(areas.Uses.SelectMany(app => app.Value.Select(u => new ScopeRecordView(
                $"{app.Key}/uses/{u.Area}", u.Area, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                u.DefaultFor.Order(StringComparer.OrdinalIgnoreCase).ToList()))))
            .ToDictionary(v => v.Record, StringComparer.OrdinalIgnoreCase);
    }

    private static ScopeRecordView View(string key, WorktreeScopeEntry entry) => new(key, null, entry.Cone, entry.Closure,
        entry.Materialized, entry.Plan?.Steps.Select(s => s.Label + ":" + s.Path).ToList() ?? new List<string>());

    /// <summary>
    /// Cone, Closure and Materialized compare as sets, so Cone [b, a, a] and Cone [a, b] both give
    /// a|b and count as unchanged. Steps keep their order, and Label and About count only when
    /// Common is set.
    /// </summary>
    private static string Fingerprint(ScopeRecordView view) => string.Join("\n",
        view.SameAs ?? "", PathSet(view.Cone), PathSet(view.Closure), PathSet(view.Materialized),
        string.Join("|", view.Steps),
        view.Common ? "ortak|" + view.Label + "|" + view.About : "");
    private static string PathSet(IEnumerable<string> paths) => string.Join("|", paths.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
}
