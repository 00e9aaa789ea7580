/*
 * Defines the records behind a status list. StatusItem keeps free text and its coded forms (a code
 * plus named params) side by side, and serializes the free Detail only when no coded detail
 * exists. StatusInfo is a keyed message; its factories build failure entries with secrets redacted
 * and entries for apps that could not be resolved.
 */
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Durum listesinin tek kaydi. Serbest metin Detail JSON'a dogrudan yazilmaz; yalniz WireDetail
/// uzerinden "detail" olarak cikar. Kodlu alanlar (DetailCode/Params/Parts, ConditionCode/Params,
/// TitleCode/Params, MeasuresCode/Params) ayri tasinir.
/// </summary>
public sealed record StatusItem(string Key, string Group, string Title, string Measures, string Kind, string Class, string Condition, string State,
    [property: System.Text.Json.Serialization.JsonIgnore]
    string Detail)
{
    /// <summary>
    /// DetailCode yoksa ve DetailParts bos ise serbest metin Detail; aksi halde null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("detail")]
    public string? WireDetail => DetailCode == null
                                 && (DetailParts == null || DetailParts.Count <= 0)
        ? Detail
        : null;
    /// <summary>
    /// When set, WireDetail becomes null, so the free Detail text is left out of the JSON output.
    /// </summary>
    public string? DetailCode { get; init; }
    public IReadOnlyDictionary<string, object?>? DetailParams { get; init; }
    /// <summary>
    /// A non-empty list also suppresses WireDetail; an empty list counts the same as null.
    /// </summary>
    public IReadOnlyList<CodedPart>? DetailParts { get; init; }
    public string? ConditionCode { get; init; }
    public IReadOnlyDictionary<string, object?>? ConditionParams { get; init; }
    public string? TitleCode { get; init; }
    public IReadOnlyDictionary<string, object?>? TitleParams { get; init; }
    public string? MeasuresCode { get; init; }
    public IReadOnlyDictionary<string, object?>? MeasuresParams { get; init; }
}

public sealed record StatusInfo(string Key, string Text)
{
    /// <summary>
    /// UnresolvedApp gives every such entry this same key, so Project and App tell them apart.
    /// </summary>
    public const string UnresolvedAppKey = "cozulemeyen-app";
    public string? TextCode { get; init; }
    public IReadOnlyDictionary<string, object?>? TextParams { get; init; }
    public static StatusInfo Failure(string key, string text, CodedError coded)
    {
        // Code and params come from the redacted copy, and the free text passes through
        // SecretRedaction too.
        var redacted = coded.Redacted();
        return new StatusInfo(key, SecretRedaction.Apply(text))
        {
            TextCode = redacted.Code,
            TextParams = redacted.Params
        };
    }

    public ScopeText? Message { get; init; }
    public string? Project { get; init; }
    public string? App { get; init; }
    public static StatusInfo UnresolvedApp(string project, string app, bool legacy)
    {
        // The legacy flag picks both the text and the code, e.g. project "p", app "a", legacy
        // false gives "p/a: ..." with code "scope.info.app.unresolved".
        var text = legacy
            ? project + "/" + app + ": AppPaths'te kaydi yok (kaynak: AppPaths, tasima ertelendi)."
            : project + "/" + app + ": projenin hicbir klonunda worktree-scopes'ta tanimli degil; bu app'e tur acilamaz.";
        var code = legacy ? "scope.info.app.unresolved.legacy" : "scope.info.app.unresolved";
        var message = ScopeText.Of(code, text, ("project", project), ("app", app));
        return new StatusInfo(UnresolvedAppKey, text)
        {
            Message = message,
            Project = project,
            App = app
        };
    }
}
