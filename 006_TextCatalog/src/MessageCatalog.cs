using System.Collections.Frozen;
using System.Reflection;

namespace PriroTec.TextCatalog;

/// <summary>Message templates loaded from embedded JSON catalogs, with argument checking on every <see cref="Text(string, ReadOnlySpan{ValueTuple{string, object}})"/> call.</summary>
/// <remarks>
/// Keys are dotted module / message / value paths (<c>logOutput.catalogAuditError.title</c>).
/// <see cref="Text(string, ReadOnlySpan{ValueTuple{string, object}})"/> fails at runtime for unknown keys and for missing, unexpected or repeated arguments.
/// </remarks>
public sealed class MessageCatalog
{
    private readonly FrozenDictionary<string, MessageTemplate> _templates;

    private MessageCatalog(string language, string catalogSource, IDictionary<string, MessageTemplate> templates)
    {
        Language = language;
        CatalogSource = catalogSource;
        _templates = templates.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>The language tag.</summary>
    public string Language { get; }
    /// <summary>The resource name (<c>&lt;assembly&gt;:&lt;file&gt;</c>) for diagnostics.</summary>
    public string CatalogSource { get; }
    /// <summary>The catalog's keys.</summary>
    public IReadOnlyCollection<string> Keys => _templates.Keys;

    /// <summary>Loads the embedded <c>messages.&lt;module&gt;.&lt;language&gt;.json</c> files of <paramref name="assembly"/> (module catalogs).</summary>
    /// <remarks>The catalog serves the language <paramref name="active"/>; <paramref name="languages"/> lists the languages the module files are checked for.</remarks>
    /// <exception cref="ArgumentException"><paramref name="languages"/> or <paramref name="active"/> is not valid.</exception>
    /// <exception cref="MessageCatalogException">A module file is missing or holds a JSON, key or template problem.</exception>
    public static MessageCatalog Load(Assembly assembly, IReadOnlyCollection<string> languages, string active)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var working = ModularCatalogLoader.RequireLanguages(languages, active);

        var assemblyName = assembly.GetName().Name ?? assembly.FullName ?? "?";
        var templates = ModularCatalogLoader.Load(
            assembly.GetManifestResourceNames().Where(ModularCatalogLoader.LooksLikeCatalogFile)
                .Select(name => new MessageCatalogFile(name, ReadResource(assembly, assemblyName, name))).ToList(),
            working,
            active,
            assemblyName,
            "embedded resources need WithCulture=\"false\"; otherwise MSBuild moves '.<language>.' files into a satellite assembly");
        return new MessageCatalog(active, assemblyName, templates);
    }

    /// <summary>Loads module catalogs from given files, for example inline JSON in tests.</summary>
    /// <exception cref="ArgumentException">As <see cref="Load(Assembly, IReadOnlyCollection{string}, string)"/></exception>
    /// <exception cref="MessageCatalogException">As <see cref="Load(Assembly, IReadOnlyCollection{string}, string)"/></exception>
    public static MessageCatalog Load(IEnumerable<MessageCatalogFile> files,
        IReadOnlyCollection<string> languages, string active, string catalogSource = "inline")
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(catalogSource);
        var working = ModularCatalogLoader.RequireLanguages(languages, active);
        var templates = ModularCatalogLoader.Load(files, working, active, catalogSource, null);
        return new MessageCatalog(active, catalogSource, templates);
    }

    /// <summary>Loads the single embedded <c>messages.&lt;language&gt;.json</c> of <paramref name="assembly"/>; a convenience for tests and fixtures.</summary>
    /// <exception cref="ArgumentException"><paramref name="language"/> is no lowercase ISO 639-1 tag.</exception>
    /// <exception cref="MessageCatalogException">The file is missing, ambiguous or no valid catalog.</exception>
    [Obsolete("Single-file catalogs are replaced by module files (messages.<module>.<language>.json); use MessageCatalog.Load.")]
    public static MessageCatalog FromAssembly(Assembly assembly, string language)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var validLanguage = RequireLanguage(language, nameof(language));

        var fileName = "messages." + validLanguage + ".json";
        var matches = assembly.GetManifestResourceNames()
            .Where(n => n.Equals(fileName, StringComparison.Ordinal) || n.EndsWith("." + fileName, StringComparison.Ordinal))
            .ToArray();
        var assemblyName = assembly.GetName().Name ?? assembly.FullName ?? "?";
        if (matches.Length != 1)
        {
            var problem = matches.Length == 0
                ? $"no embedded resource named '{fileName}' (resource name must end with '.{fileName}'; MSBuild treats '.{validLanguage}.' as a culture and moves the file into a satellite assembly unless the EmbeddedResource item sets WithCulture=\"false\")"
                : $"{matches.Length} embedded resources end with '{fileName}': {string.Join(", ", matches)}";
            throw new MessageCatalogException(assemblyName + ":" + fileName, [problem]);
        }

        var name = matches[0];
        return Parse(ReadResource(assembly, assemblyName, name), validLanguage, assemblyName + ":" + name);
    }

    /// <summary>Parses catalog JSON into a catalog; <paramref name="catalogSource"/> labels its error slot.</summary>
    /// <exception cref="ArgumentException"><paramref name="language"/> is no lowercase ISO 639-1 tag.</exception>
    /// <exception cref="MessageCatalogException">The JSON holds any JSON, key or template error.</exception>
    [Obsolete("Single-file catalogs are replaced by module files (messages.<module>.<language>.json); use MessageCatalog.Load.")]
    public static MessageCatalog Parse(string json, string language, string catalogSource = "inline")
    {
        ArgumentNullException.ThrowIfNull(json);
        var validLanguage = RequireLanguage(language, nameof(language));

        var problems = new List<string>();
        var entries = CatalogJson.Read(json, problems.Add);
        if (problems.Count > 0)
            throw new MessageCatalogException(catalogSource, problems);

        var templates = entries.ToDictionary(e => e.Key, e => e.Template!, StringComparer.Ordinal);
        return new MessageCatalog(validLanguage, catalogSource, templates);
    }

    /// <summary>Whether <paramref name="key"/> names a message.</summary>
    public bool Contains(string key) => _templates.ContainsKey(key);

    /// <returns>The parameter names of <paramref name="key"/>'s template.</returns>
    /// <exception cref="MessageCatalogException"><paramref name="key"/> is missing.</exception>
    public IReadOnlyList<string> GetParameters(string key) => Get(key).Parameters;

    /// <param name="expected">The keys code uses, each with the parameter names code gives.</param>
    /// <exception cref="MessageCatalogException">A key is missing, listed twice with different parameters or its parameters differ from the template's.</exception>
    [Obsolete("The host no longer mirrors the catalog; Load audits the files, Text checks arguments at the call and MessageKeyUsageScanner finds missing/unused keys in tests.")]
    public void Validate(IEnumerable<MessageSpec> expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var problems = new List<string>();
        var byKey = new Dictionary<string, MessageSpec>(StringComparer.Ordinal);
        foreach (var spec in expected)
        {
            if (byKey.TryGetValue(spec.Key, out var earlier))
            {
                if (!SameNames(earlier.Parameters, spec.Parameters))
                    problems.Add($"key '{spec.Key}': listed twice with different parameters ({Names(earlier.Parameters)} vs {Names(spec.Parameters)})");
                continue;
            }

            byKey[spec.Key] = spec;
            if (!_templates.TryGetValue(spec.Key, out var template))
            {
                problems.Add("missing key '" + spec.Key + "'");
                continue;
            }

            var missing = spec.Parameters.Where(p => !template.Parameters.Contains(p, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToArray();
            var unused = template.Parameters.Where(p => !spec.Parameters.Contains(p, StringComparer.Ordinal)).ToArray();
            if (missing.Length > 0)
                problems.Add($"key '{spec.Key}': template lacks parameter(s) {Names(missing)} given by code");
            if (unused.Length > 0)
                problems.Add($"key '{spec.Key}': template uses parameter(s) {Names(unused)} not given by code");
        }

        if (problems.Count > 0)
            throw new MessageCatalogException(CatalogSource, problems);
    }

    /// <returns>The key's template with its arguments substituted.</returns>
    /// <exception cref="MessageCatalogException">The key is unknown to the catalog, an argument is given twice or <paramref name="arguments"/> differ from the template's parameters.</exception>
    public string Text(string key, params ReadOnlySpan<(string Name, object? Value)> arguments)
    {
        var values = new Dictionary<string, object?>(arguments.Length, StringComparer.Ordinal);
        foreach (var (name, value) in arguments)
        {
            if (!values.TryAdd(name, value))
                throw new MessageCatalogException(CatalogSource, [$"key '{key}': argument '{name}' given more than once"]);
        }

        return Render(key, values);
    }

    /// <returns>The key's template with <paramref name="arguments"/> substituted; for dynamically assembled arguments.</returns>
    /// <exception cref="MessageCatalogException">As <see cref="Text(string, ReadOnlySpan{ValueTuple{string, object}})"/>.</exception>
    public string Text(string key, IReadOnlyDictionary<string, object?> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return Render(key, arguments);
    }

    /// <summary>Renamed to <see cref="Text(string, ReadOnlySpan{ValueTuple{string, object}})"/>; the usage scan does not track <c>Format</c> calls.</summary>
    [Obsolete("Use Text; the usage scan recognizes Text calls only.")]
    public string Format(string key, params ReadOnlySpan<(string Name, object? Value)> arguments) => Text(key, arguments);

    /// <summary>Renamed to <see cref="Text(string, IReadOnlyDictionary{string, object})"/>.</summary>
    [Obsolete("Use Text; the usage scan recognizes Text calls only.")]
    public string Format(string key, IReadOnlyDictionary<string, object?> arguments) => Text(key, arguments);

    private string Render(string key, IReadOnlyDictionary<string, object?> values)
    {
        var template = Get(key);
        var missing = template.Parameters.Where(p => !values.ContainsKey(p)).ToArray();
        var unexpected = values.Keys.Where(k => !template.Parameters.Contains(k, StringComparer.Ordinal)).ToArray();
        if (missing.Length > 0 || unexpected.Length > 0)
        {
            var problems = new List<string>();
            if (missing.Length > 0)
                problems.Add("key '" + key + "': missing argument(s) " + Names(missing));
            if (unexpected.Length > 0)
                problems.Add("key '" + key + "': unexpected argument(s) " + Names(unexpected));
            throw new MessageCatalogException(CatalogSource, problems);
        }

        return template.Render(values);
    }

    private MessageTemplate Get(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!_templates.TryGetValue(key, out var template))
            throw new MessageCatalogException(CatalogSource, ["missing key '" + key + "'"]);
        return template;
    }

    internal static string RequireLanguage(string language, string paramName)
    {
        ArgumentNullException.ThrowIfNull(language, paramName);
        if (language.Length != 2 || !language.All(char.IsAsciiLetterLower))
            throw new ArgumentException("Language must be a lowercase ISO 639-1 code (e.g. 'en'), got '" + language + "'.", paramName);
        return language;
    }

    private static string ReadResource(Assembly assembly, string assemblyName, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new MessageCatalogException(assemblyName + ":" + resourceName, ["embedded resource stream could not be opened"]);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static bool SameNames(IReadOnlyList<string> a, IReadOnlyList<string> b) =>
        a.ToHashSet(StringComparer.Ordinal).SetEquals(b);

    private static string Names(IEnumerable<string> names) => string.Join(", ", names.Select(n => "{" + n + "}"));
}
