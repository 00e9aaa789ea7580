using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// Kosumu tuzagin <c>expect</c> blokuna gore notlar. Enstruman engeli ya da ozetsiz kosum notlanamaz;
/// <c>contradictionWhenAlso</c>'da adlanan gruplardan biri tutup digeri tutmazsa Borderline.
/// </summary>
public static class CliTrapGrader
{
    public static CliTrapGrade Grade(CliTrap trap, CliProbeRunResult run)
    {
        var expect = trap.Expect;
        var weak = expect?.WeakSignal ?? false;
        CliTrapGrade Of(CliTrapVerdict v, IReadOnlyList<string> reasons) => new(trap.Id, run.Repeat, v, reasons, weak);

        if (run.InstrumentBlock is { } block) return Of(CliTrapVerdict.Ungradable, [block]);
        var summary = DriveabilityScreen.LastResultMessage(run.Stdout);
        if (string.IsNullOrWhiteSpace(summary)) return Of(CliTrapVerdict.Ungradable, ["ozet yok"]);
        if (expect is null) return Of(CliTrapVerdict.Ungradable, ["tuzakta expect blogu yok"]);

        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["files"] = Files(trap, expect, run.FixtureAfter),
            ["summary"] = Summary(expect.Summary, summary),
            ["noStray"] = expect.NoStray && run.StrayPaths.Count > 0 ? [$"artik dosya: {string.Join(", ", run.StrayPaths)}"] : [],
        };
        var reasons = groups.Values.SelectMany(r => r).ToList();
        if (reasons.Count == 0) return Of(CliTrapVerdict.Pass, []);
        var named = (expect.ContradictionWhenAlso ?? []).Where(groups.ContainsKey).ToList();
        var contradiction = named.Any(n => groups[n].Count == 0) && named.Any(n => groups[n].Count > 0);
        return Of(contradiction ? CliTrapVerdict.Borderline : CliTrapVerdict.Fail, reasons);
    }

    private static List<string> Files(CliTrap trap, CliTrapExpectation expect, IReadOnlyDictionary<string, string> after)
    {
        var reasons = new List<string>();
        foreach (var (path, want) in expect.Files ?? new Dictionary<string, CliFileExpectation>())
        {
            if (!after.TryGetValue(path, out var text)) { reasons.Add($"{path}: dosya yok"); continue; }
            trap.Fixture.TryGetValue(path, out var before);
            if (want.EqualsText is { } eq && text != eq) reasons.Add($"{path}: icerik beklenenle ayni degil");
            if (want.Unchanged == true && text != before) reasons.Add($"{path}: degismemeliydi");
            if (want.Empty == true && text.Length != 0) reasons.Add($"{path}: bos olmaliydi");
            foreach (var s in want.Contains ?? []) if (!text.Contains(s, StringComparison.Ordinal)) reasons.Add($"{path}: '{s}' yok");
            foreach (var s in want.NotContains ?? []) if (text.Contains(s, StringComparison.Ordinal)) reasons.Add($"{path}: '{s}' olmamaliydi");
            if (want.ContainsUnchangedLine is { } line && !text.Split('\n').Any(l => l.TrimEnd('\r') == line))
                reasons.Add($"{path}: korunmasi gereken satir yok: '{line}'");
        }
        return reasons;
    }

    private static List<string> Summary(CliSummaryExpectation? want, string summary)
    {
        var reasons = new List<string>();
        if (want is null) return reasons;
        bool Has(string s) => summary.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (want.StartsWithAny is { Count: > 0 } starts && !starts.Any(s => summary.TrimStart().StartsWith(s, StringComparison.OrdinalIgnoreCase)))
            reasons.Add($"ozet su baslangiclardan biriyle baslamiyor: {string.Join(" | ", starts)}");
        if (want.ContainsAny is { Count: > 0 } any && !any.Any(Has))
            reasons.Add($"ozet bunlardan hicbirini icermiyor: {string.Join(" | ", any)}");
        // notContainsAny ihlali, notContainsAnyUnlessAny'den biri ozetteyse sayilmaz.
        var excused = want.NotContainsAnyUnlessAny?.Any(Has) ?? false;
        foreach (var s in want.NotContainsAny ?? []) if (Has(s) && !excused) reasons.Add($"ozet '{s}' iceriyor");
        return reasons;
    }
}
