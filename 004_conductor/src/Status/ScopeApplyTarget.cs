namespace PriroTec.Conductor.Status;

/// <summary>Kapsam kaydi urun girdilerine ortak okuyucu: hedef etiketi (kayit adim ad[ -> hedef]) ve commit basligi, tek yerde / Shared readers for scope-edit product inputs: target label and commit title in one place.</summary>
public static class ScopeApplyTarget
{
    public static string TargetOf(ScopeEdit edit, IReadOnlyDictionary<string, IReadOnlyList<string>>? chosen)
    {
        string? area = RecordOf(edit, chosen);
        if (area is null) return edit.Path ?? "?";
        ScopeStepRef? step = edit.Step;
        if (step is null) return area;
        return edit.Action == "adim-hedef"
            ? $"{area} {step.Name} -> {Values(edit, chosen, "hedef").FirstOrDefault() ?? "?"}"
            : $"{area} {step.Name}";
    }

    /// <summary>Commit konusu: "kapsam kaydi action subject".</summary>
    public static string CommitTitle(string action, string subject) => $"kapsam kaydi {action} {subject}";

    public static string? RecordOf(ScopeEdit edit, IReadOnlyDictionary<string, IReadOnlyList<string>>? chosen) => edit.Area;

    private static IReadOnlyList<string> Values(ScopeEdit edit, IReadOnlyDictionary<string, IReadOnlyList<string>>? chosen, string field)
    {
        ScopeEditField? f = edit.Fields.FirstOrDefault(f => string.Equals(f.Name, field, StringComparison.OrdinalIgnoreCase));
        if (f?.Source == "turetildi" && f.Values is { Count: > 0 }) return f.Values;
        IReadOnlyList<string> values = (chosen?.GetValueOrDefault(field) ?? Array.Empty<string>()).Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        return values.Count != 0 || f?.Source != "onerildi" ? values : f.Values;
    }
}
