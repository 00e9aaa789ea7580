namespace PriroTec.Conductor.Status;

/// <summary>
/// Doğrudan doldurmaya aday bir kapsam kaydı.
/// </summary>
public sealed record ScopeEdit(
    string Action, string App, string Scope, string Path,
    IReadOnlyList<ScopeEditField> Fields,
    string? Diff,
    string? Error = null,
    /// <summary>Hatanın makinece okunur kodu.
    /// <see cref="Error"/> yalnız kullanıcıya görünen Türkçe özettir.</summary>
    string? ErrorCode = null,
    /// <summary>Hatanın dayandığı adımın tanıtıcısı
    /// (<see cref="ScopeStepRef.Key"/>).</summary>
    ScopeStepRef? Step = null,
    /// <summary>Hatanın parametreleri (bilinen aday listesi vb.).</summary>
    IReadOnlyDictionary<string, object>? ErrorParams = null,
    /// <summary>Hedef bölmenin adı. Boş/yok: geçerli bölme üstünde
    /// çalışılır.</summary>
    string? Area = null)
{
    /// <summary>Dönüt uygulandıktan sonraki biçim (<see cref="ScopeEdit"/>;
    /// imza değişmez).</summary>
    public ScopeEdit WithApplied(ScopeEditResult applied) => this with
    {
        Diff = applied.Diff,
        Error = applied.Error,
        ErrorCode = applied.ErrorCode,
        ErrorParams = applied.ErrorParams,
    };
}

/// <summary>Bir kapsam kaydı oturumu açılırken önerilen bir eylem.</summary>
public sealed record ScopeSuggestion(
    /// <summary>"post-mortem", "genis-kayit", "bilincli-nedensiz",
    /// "build-bayat", "yayinda-eksik", "build-adimi".</summary>
    string Kind,
    string Project,
    /// <summary>Önerinin çalışma ağacı yolu (varsa).</summary>
    string? CheckoutPath,
    /// <summary>Bildirim özeti.</summary>
    string Subject,
    IReadOnlyList<ScopeEdit> Edits,
    ScopeWideRecord? Wide = null)
{
    /// <summary>Bildirim gövdesi.</summary>
    public required ScopeText Message { get; init; }

    /// <summary>Boş hücre formatı sınıfı.</summary>
    public ScopeEmptyCells? EmptyCells { get; init; }

    public string? FixSite { get; init; }

    /// <summary>"genis-kayit" ve "build-adimi" dışındaki tüm türler
    /// yapılacak iştir.</summary>
    public bool Todo => Kind is not ("genis-kayit" or "build-adimi");

    /// <summary>Önerinin diff'i (varsa) — düzenlemelerin ilk boş olmayan
    /// diff'i.</summary>
    public string? Diff => Edits.Select(e => e.Diff).FirstOrDefault(d => d is not null);
}

/// <summary>Boş hücre format sınıfı.</summary>
public sealed record ScopeEmptyCells(
    string Class,
    IReadOnlyList<string> Scopes);

/// <summary>
/// Bir <c>/status</c> anının yapısal foto çekimi.
/// </summary>
public sealed record SystemStatusSnapshot(
    DateTimeOffset MeasuredAt,
    /// <summary>Ne zaman çekilmiş: "periodic", "foreground" vb.</summary>
    string Trigger,
    IReadOnlyList<StatusItem> Items,
    IReadOnlyList<StatusInfo> Info,
    /// <summary>Bu anın toplu-giriş önerileri.</summary>
    IReadOnlyList<ScopeSuggestion> Suggestions,
    IReadOnlyList<ScopeRecordMatrix> Records)
{
    /// <summary>Proje, tür ve özete uyan ilk önerinin, eylem, uygulama,
    /// kapsam, yol ve adıma uyan düzenlemesini bulur.</summary>
    public (ScopeSuggestion? Suggestion, ScopeEdit? Edit) FindEdit(
        string? project, string? kind, string? subject,
        string? action, string? app, string? scope, string? path,
        string? step = null)
    {
        foreach (var suggestion in Suggestions)
        {
            if (!SameString(suggestion.Project, project)
                || !SameString(suggestion.Kind, kind)
                || !SameString(suggestion.Subject, subject)) continue;

            var edit = suggestion.Edits.FirstOrDefault(e =>
                SameString(e.Action, action) && SameString(e.App, app)
                && SameString(e.Scope, scope) && SameString(e.Path, path)
                && SameString(e.Step?.Key, step));
            if (edit is not null) return (suggestion, edit);
        }
        return (null, null);
    }

    /// <summary>Null ve boş denk; karşılaştırma boşlukları kırpar ve
    /// büyük/küçük harfe duyarsızdır.</summary>
    internal static bool SameString(string? a, string? b)
    {
        var na = a?.Trim(); var nb = b?.Trim();
        return string.Equals(
            na is { Length: > 0 } ? na : null,
            nb is { Length: > 0 } ? nb : null,
            StringComparison.OrdinalIgnoreCase);
    }
}
