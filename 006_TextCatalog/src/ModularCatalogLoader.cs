/*
 * Validates a set of JSON catalog files, each named by module and language, and merges the active
 * language's templates into one dictionary. RequireLanguages checks the language list and the
 * active language before Load uses them. Load parses each name through TryReadName and SplitName
 * and reads entries with CatalogJson.Read. It then checks key ownership with OwnerOf, duplicate
 * keys, file counts per module and language, missing languages and cross-language consistency with
 * CompareLanguages. Every problem goes into one list, which is thrown as a single
 * MessageCatalogException; templates are returned only if the list stays empty.
 */
namespace PriroTec.TextCatalog;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Assembles modular catalog files (<c>messages.&lt;module&gt;.&lt;language&gt;.json</c>) into a catalog.</summary>
internal static class ModularCatalogLoader
{
    private const string FilePrefix = "messages";
    private const string FileExtension = "json";

    /// <summary>Validates the <paramref name="languages"/> and <paramref name="active"/> arguments: syntax, duplicates and that <paramref name="active"/> is one of <paramref name="languages"/>.</summary>
    public static string[] RequireLanguages(IReadOnlyCollection<string> languages, string active)
    {
        ArgumentNullException.ThrowIfNull(languages);
        ArgumentNullException.ThrowIfNull(active);
        // An empty list is rejected outright, so every later caller can rely on at least one
        // language.
        if (languages.Count == 0)
        {
            throw new ArgumentException("At least one language is required.", nameof(languages));
        }
        var result = new List<string>();
        foreach (var language in languages)
        {
            var syntaxOk = MessageCatalog.RequireLanguage(language, nameof(languages));
            // Duplicates are judged on the values RequireLanguage returns, compared ordinally, so
            // the check is case-sensitive.
            if (result.Contains(syntaxOk, StringComparer.Ordinal))
            {
                throw new ArgumentException($"Language '{syntaxOk}' is listed more than once.", nameof(languages));
            }
            result.Add(syntaxOk);
        }
        var activeOk = MessageCatalog.RequireLanguage(active, nameof(active));
        // The result keeps the input order; the active language only has to appear in it, not come
        // first.
        return result.Contains(activeOk, StringComparer.Ordinal)
            ? [.. result]
            : throw new ArgumentException($"Active language '{activeOk}' is not one of the loaded languages ({string.Join(", ", result)}).", nameof(active));
    }

    /// <summary>
    /// Validates the files (names, languages, structure, per-module consistency between languages) and
    /// returns the <paramref name="active"/> language catalog - <paramref name="catalogSource"/> is the name of the source used in the error.
    /// </summary>
    public static Dictionary<string, MessageTemplate> Load(IEnumerable<MessageCatalogFile> files, string[] languages, string active, string catalogSource, string? missingLanguageHint)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Problems are collected instead of thrown one by one, so a single exception reports every
        // faulty file at once.
        var problems = new List<string>();
        var entries = new List<(MessageCatalogFile File, string Module, string Language)>();
        // Sorting by ordinal name makes the "first file" in duplicate-key messages and the order
        // of problems the same on every run; f?.Name lets a null file sort so the null check below
        // can report it.
        foreach (var file in files.OrderBy(f => f?.Name, StringComparer.Ordinal))
        {
            ArgumentNullException.ThrowIfNull(file, nameof(files));
            ArgumentNullException.ThrowIfNull(file.Name, nameof(files));
            ArgumentNullException.ThrowIfNull(file.Json, nameof(files));
            // A file whose name fails is reported and skipped, so its JSON is never read.
            if (TryReadName(file.Name, languages, problems, out var module, out var language))
            {
                entries.Add((file, module, language));
            }
        }

        // A module may itself use '.' (sub-modules): a key whose code starts with the path
        // of another known module belongs to that module.
        var modulePaths = entries.Select(n => n.Module).ToHashSet(StringComparer.Ordinal);

        // Sorted by module so CompareLanguages reports modules in ordinal order.
        var byModule = new SortedDictionary<string, Dictionary<string, Dictionary<string, MessageTemplate>>>(StringComparer.Ordinal); // module -> language -> key -> template
        // Holds only the requested languages; TryReadName rejects any other language, so the
        // indexer below always finds its entry.
        var keysSeen = languages.ToDictionary(l => l, _ => new Dictionary<string, string>(StringComparer.Ordinal), StringComparer.Ordinal); // language -> key -> first file
        var filesOf = new Dictionary<(string Module, string Language), List<string>>(); // (module, language) -> file names
        foreach (var (file, module, language) in entries)
        {
            var name = file.Name;
            if (!filesOf.TryGetValue((module, language), out var names))
            {
                filesOf[(module, language)] = names = [];
            }
            names.Add(name);

            if (!byModule.TryGetValue(module, out var byLanguage))
            {
                byModule[module] = byLanguage = new Dictionary<string, Dictionary<string, MessageTemplate>>(StringComparer.Ordinal);
            }
            if (!byLanguage.TryGetValue(language, out var fileKeys))
            {
                byLanguage[language] = fileKeys = new Dictionary<string, MessageTemplate>(StringComparer.Ordinal);
            }
            // Parse problems are prefixed with the file name; entries that do parse are still
            // checked below.
            foreach (var entry in CatalogJson.Read(file.Json, problem => problems.Add($"{name}: {problem}")))
            {
                // For example, with known modules "a" and "a.b", a key whose code is "a.b.c" is
                // owned by "a.b"; a file of module "a" defining it gets a problem.
                var owner = OwnerOf(entry.Key, modulePaths);
                if (!string.Equals(owner, module, StringComparison.Ordinal))
                {
                    // When the owner is a sub-module of this file's module, the message names the
                    // exact file the key should move to.
                    problems.Add(owner.StartsWith(module + ".", StringComparison.Ordinal)
                        ? $"{name}: key '{entry.Key}' belongs to sub-module '{owner}' ({FilePrefix}.{owner}.{language}.{FileExtension}), not '{module}'"
                        : $"{name}: key '{entry.Key}' belongs to module '{owner}', not '{module}'");
                }
                // Duplicates are checked per language across all files, so the same key in two
                // modules of one language is an error even though the templates sit in different
                // dictionaries.
                if (keysSeen[language].TryGetValue(entry.Key, out var previous))
                {
                    problems.Add($"key '{entry.Key}' ({language}) is defined in both {previous} and {name}");
                }
                else
                {
                    keysSeen[language][entry.Key] = name;
                }
                // TryAdd keeps the first template for a key, and a key with the wrong owner is
                // still stored, so the language comparison can go ahead.
                fileKeys.TryAdd(entry.Key, entry.Template);
            }
        }

        foreach (var ((module, language), names) in filesOf.OrderBy(p => p.Key.Module, StringComparer.Ordinal).ThenBy(p => p.Key.Language, StringComparer.Ordinal))
        {
            // SplitName drops the directory, so "a/messages.core.en.json" and
            // "b/messages.core.en.json" both map to module "core", language "en" and are reported
            // here.
            if (names.Count > 1)
            {
                problems.Add($"module '{module}' language '{language}' has {names.Count} files: {string.Join(", ", names)}");
            }
        }

        // A language with no valid file at all is reported once here and left out of loaded, so
        // CompareLanguages does not repeat it for every module.
        var loaded = languages.Where(l => filesOf.Keys.Any(k => k.Language == l)).ToArray();
        foreach (var language in languages.Except(loaded))
        {
            problems.Add($"language '{language}': no catalog files" + (missingLanguageHint == null ? "" : $" ({missingLanguageHint})"));
        }

        foreach (var (module, byLanguage) in byModule)
        {
            CompareLanguages(module, byLanguage, loaded, problems);
        }

        if (problems.Count > 0)
        {
            throw new MessageCatalogException(catalogSource, problems);
        }

        // Keys are unique per language once no problems remain, so copying module by module never
        // overwrites a template.
        var activeTemplates = new Dictionary<string, MessageTemplate>(StringComparer.Ordinal);
        foreach (var byLanguage in byModule.Values)
        {
            if (byLanguage.TryGetValue(active, out var templates))
            {
                foreach (var (key, template) in templates)
                {
                    activeTemplates[key] = template;
                }
            }
        }
        return activeTemplates;
    }

    /// <summary>The module whose file owns <paramref name="key"/>: the longest module path that is a dot-boundary prefix of the key's code, or its own module.</summary>
    private static string OwnerOf(string key, HashSet<string> modulePaths)
    {
        // Returns the longest dot-boundary prefix of the code that is a known module path, else
        // the key's own module.
        var module = MessageKey.ModuleOf(key);
        var code = MessageKey.CodeOf(key);
        if (!code.Contains('.'))
        {
            return module; // No '.' in the code: the owner is the module.
        }

        // Walks dots from the right so longer prefixes are tried first: for code "x.y.z" it tests
        // "x.y", then "x". The dot > 0 bound means an empty prefix is never tested.
        for (var dot = code.LastIndexOf('.'); dot > 0; dot = code.LastIndexOf('.', dot - 1))
        {
            var prefix = code[..dot];
            if (modulePaths.Contains(prefix))
            {
                return prefix;
            }
        }

        return module;
    }

    /// <summary>Every key of a module has a template in every language, with the same placeholders.</summary>
    private static void CompareLanguages(string module, Dictionary<string, Dictionary<string, MessageTemplate>> byLanguage, string[] languages, List<string> problems)
    {
        // Called with only the loaded languages; a module missing one of them gets one problem,
        // not one per key.
        var present = languages.Where(byLanguage.ContainsKey).ToArray();
        foreach (var language in languages.Except(present))
        {
            problems.Add($"module '{module}': no file for language '{language}'");
        }

        // Builds the union of keys over the present languages, ordered ordinally, so each missing
        // key is reported once.
        foreach (var key in present.SelectMany(l => byLanguage[l].Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var languagesOf = present.Where(l => byLanguage[l].ContainsKey(key)).ToArray();
            if (languagesOf.Length != present.Length)
            {
                problems.Add($"module '{module}': key '{key}' is missing in {string.Join(", ", present.Except(languagesOf))} (present in {string.Join(", ", languagesOf)})");
                // The placeholder comparison is skipped for a key that is missing somewhere, as it
                // would need a template in every language.
                continue;
            }

            var templates = present.Select(l => (Language: l, Template: byLanguage[l][key])).ToArray();
            if (templates.Any(t => t.Template == null))
            {
                continue; // Already a parse error in the file.
            }
            // A set comparison ignores order and repeats, so placeholders in a different order
            // still match.
            var first = templates[0].Template.Parameters.ToHashSet(StringComparer.Ordinal);
            if (!templates.Skip(1).All(t => first.SetEquals(t.Template.Parameters)))
            {
                // The detail lists each language's placeholders sorted, so the differences can be
                // compared by eye.
                var detail = string.Join(", ", templates.Select(t => t.Language + " [" + string.Join(", ", t.Template.Parameters.Order(StringComparer.Ordinal).Select(p => "{" + p + "}")) + "]"));
                problems.Add($"module '{module}': key '{key}' has different placeholders across languages: {detail}");
            }
        }
    }

    /// <summary>Splits the file name into module and language; <c>false</c> [with problem] if it isn't a catalog file.</summary>
    private static bool TryReadName(string name, string[] languages, List<string> problems, out string module, out string language)
    {
        // Outputs are set before any return, because a failed name still has to assign them.
        module = language = "";
        // If SplitName returns null, the name has the wrong shape, and no module or language can
        // be checked.
        var parts = SplitName(name);
        if (parts == null)
        {
            problems.Add($"{name}: file name must end with '{FilePrefix}.<module>.<language>.{FileExtension}'");
            return false;
        }
        (module, language) = parts.Value;

        var ok = true;
        // Rejects empty segments, such as "a..b" or the ".x" that "messages..x.en.json" yields,
        // and whitespace, '#' or '@' in the module.
        if (module.Split('.').Any(s => s.Length == 0) || module.Any(c => char.IsWhiteSpace(c) || c == '#' || c == '@'))
        {
            problems.Add($"{name}: invalid module name '{module}'");
            ok = false;
        }
        // Requires exactly two lowercase ASCII letters; the else branch checks the loaded list
        // only once the syntax passes, so one bad language gives one message.
        if (language.Length != 2 || !language.All(char.IsAsciiLetterLower))
        {
            problems.Add($"{name}: invalid language '{language}' (lowercase ISO 639-1 code expected)");
            ok = false;
        }
        else if (!languages.Contains(language, StringComparer.Ordinal))
        {
            problems.Add($"{name}: language '{language}' is not one of the loaded languages ({string.Join(", ", languages)})");
            ok = false;
        }
        return ok;
    }

    /// <summary>Kaynak adi bir katalog dosyasi adina benziyor mu.</summary>
    public static bool LooksLikeCatalogFile(string name) => SplitName(name) != null;

    /// <summary><c>messages.&lt;module&gt;.&lt;language&gt;.json</c> splits off the right even for module names containing <c>'.'</c>; <c>null</c> if it isn't a catalog file.</summary>
    private static (string Module, string Language)? SplitName(string name)
    {
        // Strips any directory part; with no separator LastIndexOfAny gives -1, and the slice
        // starts at 0.
        var file = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        var parts = file.Split('.');
        // Needs at least prefix, module, language and extension; the extension match is ordinal,
        // so "JSON" fails.
        if (parts.Length < 4 || !string.Equals(parts[^1], FileExtension, StringComparison.Ordinal))
        {
            return null;
        }
        // Searches backward from the slot just before the language; for "x.messages.a.b.en.json"
        // it finds index 1, giving module "a.b" and language "en". A match right before the
        // language would leave the module empty, so it is rejected.
        var prefix = Array.LastIndexOf(parts, FilePrefix, parts.Length - 3);
        return prefix < 0 || prefix == parts.Length - 3
            ? (null)
            : ((string, string)?)((string.Join('.', parts[(prefix + 1)..^2]), parts[^2]));
    }
}
