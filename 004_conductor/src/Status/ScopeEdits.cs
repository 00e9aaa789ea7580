/*
 * Applies a ScopeEdit to manifest text and reports the outcome as a ScopeEditResult instead of
 * throwing. Apply first resolves and validates a value list for every field of the edit, which may
 * end in missing fields or a validation error. It then rewrites a ScopeManifestText through Write
 * and re-loads the result with WorktreeScopesFile. Manifest and edit exceptions from that stage
 * become error results with a code and parameters. The internal helpers Require, InputRejected,
 * ReplaceBuild and DotnetStep support ScopeStepEdit, which Write calls for step actions.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

/// <summary>
/// On success Text and Diff are set and Missing is empty. When fields lack values only Missing is
/// filled. On failure Error, ErrorCode and ErrorParams describe the problem.
/// </summary>
public sealed record ScopeEditResult(
    string? Text, string? Diff, IReadOnlyList<string> Missing, string? Error,
    string? ErrorCode = null,
    IReadOnlyDictionary<string, object?>? ErrorParams = null);

public static class ScopeEdits
{
    /// <summary>
    /// Field names whose values are checked and normalized as repository-relative paths, matched
    /// case-insensitively.
    /// </summary>
    static readonly HashSet<string> PathFields = new(StringComparer.OrdinalIgnoreCase) { "hedef" };

    public static ScopeEditResult Apply(string manifest, ScopeEdit edit,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? chosen = null)
    {
        var values = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        foreach (var field in edit.Fields)
        {
            // A "turetildi" field that already has values ignores the caller's choice and skips
            // the option and path checks below.
            if (field.Source == "turetildi" && field.Values.Count > 0) { values[field.Name] = field.Values; continue; }
            // A field absent from chosen, or a null chosen, gives an empty list; the values are
            // then trimmed and blank entries dropped.
            var raw = chosen?.GetValueOrDefault(field.Name) ?? [];
            var vs = raw.Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
            // An "onerildi" field falls back to its own Values when the caller supplied nothing
            // non-blank.
            if (vs.Count == 0 && field.Source == "onerildi") vs = [.. field.Values];
            // Missing fields are collected rather than returned at once, but a validation failure
            // on a later field still returns immediately and wins over them.
            if (vs.Count == 0) { missing.Add(field.Name); continue; }
            if (!field.Multiple && vs.Count > 1) return Failed($"{field.Name} tek deger alir ({vs.Count} verildi).", "scope.edit.field.single", ("field", field.Name), ("count", vs.Count));
            if (field.Options.Count > 0)
            {
                var bad = vs.FirstOrDefault(v => !field.Options.Contains(v, StringComparer.OrdinalIgnoreCase));
                if (bad is not null) return Failed(field.Name + ": '" + bad + "' secenek kumesinde yok.", "scope.edit.field.option", ("field", field.Name), ("value", bad));
            }
            if (PathFields.Contains(field.Name))
            {
                // A value is rejected if it is rooted, if its relative form has a ".." segment, or
                // if that form is empty; for example "../x" fails here.
                var bad = vs.FirstOrDefault(v => Path.IsPathRooted(v) || RepoPaths.Relative(v).Split('/').Contains("..") || RepoPaths.Relative(v).Length == 0);
                if (bad is not null) return Failed(field.Name + ": '" + bad + "' repo-relative olmali ve repo disina cikmamali.", "scope.edit.field.path", ("field", field.Name), ("value", bad));
                vs = [.. vs.Select(RepoPaths.Relative)];
            }
            values[field.Name] = vs;
        }
        // Missing values stop the edit before the manifest is touched.
        if (missing.Count > 0) return new ScopeEditResult(null, null, missing, null);
        string text;
        try
        {
            var doc = new ScopeManifestText(manifest);
            Write(doc, edit, values);
            text = doc.Text;
            // Re-loads the edited text so that an edit producing a manifest that no longer loads
            // surfaces as an error result rather than being returned.
            new WorktreeScopesFile("oneri", text).LoadAreas();
        }
        catch (ScopeEditException ex)
        {
            return new ScopeEditResult(null, null, [], "duzenleme uygulanamadi: " + ex.Message, ex.Code, ex.Params);
        }
        catch (JsonException ex)
        {
            return Failed("duzenleme uygulanamadi: " + ex.Message, "scope.edit.manifest.invalid", ("error", ex.Message));
        }
        catch (ContentFormatException ex)
        {
            return Failed("duzenleme uygulanamadi: " + ex.Message, "scope.edit.failed", ("error", ex.Message));
        }
        return new ScopeEditResult(text, ScopeManifestText.Diff(manifest, text, 2), [], null);
    }

    internal static string ConeOverlapText(IReadOnlyList<string> overlaps) =>
        "duzenleme farkli app cone'larini kesistiriyor: " + string.Join(", ", overlaps);

    static ScopeEditResult Failed(string error, string code,
        params (string Key, object? Value)[] parameters) =>
        new(null, null, [], error, code,
            new Dictionary<string, object?>(parameters.ToDictionary(p => p.Key, p => p.Value), StringComparer.Ordinal));

    static void Write(ScopeManifestText doc, ScopeEdit edit,
        IReadOnlyDictionary<string, IReadOnlyList<string>> values)
    {
        // Takes the first value, relying on Apply having stored the name; a name the edit did not
        // resolve throws KeyNotFoundException.
        string One(string name) => values[name][0];
        switch (edit.Action)
        {
            case "unowned-beyan":
            {
                var gate = One("gate");
                var entry = "{ \"gate\": " + ScopeManifestText.Quote(gate) + " }";
                var key = RepoPaths.Relative(Require(edit.Path));
                // Adds or overwrites the path entry under an existing "$unowned" object; otherwise
                // it creates "$unowned" holding just this entry.
                if (doc.Has(["$unowned"])) doc.SetMember(["$unowned"], key, entry);
                else doc.SetMember([], "$unowned", $"{{ {ScopeManifestText.Quote(key)}: {entry} }}");
                break;
            }
            case "adim-sil":
            case "adim-hedef":
                ScopeStepEdit.Write(doc, edit, edit.Action == "adim-hedef" ? One("hedef") : null);
                break;
            // The ScopeEditException thrown here is caught in Apply and reported with code
            // "scope.edit.failed".
            default: throw InputRejected("taninmayan duzenleme '" + edit.Action + "'.");
        }
    }

    /// <summary>
    /// A null, empty or whitespace-only value is rejected the same way.
    /// </summary>
    internal static string Require(string? value) => !string.IsNullOrWhiteSpace(value)
        ? value : throw InputRejected("duzenlemenin hedef kaydi eksik.");

    internal static ScopeEditException InputRejected(string message) =>
        new("scope.edit.failed", message,
            ("error", message));

    internal static void ReplaceBuild(ScopeManifestText doc, string[] at, IReadOnlyList<string> steps)
    {
        // With no indent the steps form a one-line array. Otherwise each step goes on its own
        // line, two spaces deeper than the indent, and the closing bracket sits at the indent. For
        // example, with indent "  " and steps a, b this gives "[", "    a,", "    b", "  ]".
        var indent = doc.IndentOf(at);
        var block = indent is null
            ? "[ " + string.Join(", ", steps) + " ]"
            : $"[{doc.Newline}{string.Join("," + doc.Newline, steps.Select(s => indent + "  " + s))}{doc.Newline}{indent}]";
        // An existing steps member is overwritten and any build member removed; otherwise the
        // build member is replaced by a steps member holding the block.
        if (doc.Has([.. at, "steps"]))
        {
            doc.SetMember(at, "steps", block);
            doc.RemoveMember(at, "build");
        }
        else doc.ReplaceMember(at, "build", "steps", block);
    }

    internal static string DotnetStep(string kind, string target) =>
        $"{{ \"kind\": {ScopeManifestText.Quote(kind)}, \"target\": {ScopeManifestText.Quote(target)} }}";
}
