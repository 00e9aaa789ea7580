using System.Text.RegularExpressions;

namespace PriroTec.TextCatalog;

/// <summary>
/// Message-key grammar and the constant-key scanner. A key is a code, optionally <c>@field</c> and
/// <c>#variant</c>: <c>feed.input.address</c>, <c>feed.section@name</c>, <c>rate@spot#ask</c> — at
/// most one <c>@field</c> and at most one <c>#variant</c>, which comes last. The prefix before the first
/// <c>.</c> of the code is the module; a code without one belongs to the common module.
/// </summary>
public static class MessageKey
{
    public const char VariantSeparator = '#';
    public const char FieldSeparator = '@';
    public const string CommonModule = "common";

    private static readonly char[] Separators = [VariantSeparator, FieldSeparator];

    public static string Variant(string code, string variant) => Build(Part(code, nameof(code)), null, Part(variant, nameof(variant)));

    public static string Field(string code, string field) => Build(Part(code, nameof(code)), Part(field, nameof(field)), null);

    public static string Field(string code, string field, string variant) => Build(Part(code, nameof(code)), Part(field, nameof(field)), Part(variant, nameof(variant)));

    /// <summary>Is the key grammatically right? Whether it exists in a catalog is a separate question.</summary>
    public static bool IsValid(string key) => Describe(key) is null;

    /// <summary>Module of <paramref name="key"/>, or the common module when the code has no <c>.</c>.</summary>
    public static string ModuleOf(string key)
    {
        var problem = Describe(key);
        if (problem is not null) throw new ArgumentException($"Invalid message key '{key}': {problem}.", nameof(key));
        var code = CodeOf(key);
        var separator = code.IndexOf('.');
        return separator < 0 ? CommonModule : code[..separator];
    }

    /// <summary>The code part of a catalog key, with field and variant dropped.</summary>
    internal static string CodeOf(string key)
    {
        var separator = key.IndexOfAny(Separators);
        return separator < 0 ? key : key[..separator];
    }

    /// <summary>What is wrong with <paramref name="key"/>, or <c>null</c> when it is grammatically right.</summary>
    internal static string? Describe(string key)
    {
        if (string.IsNullOrEmpty(key)) return "key is empty";
        if (key.Any(char.IsWhiteSpace)) return "key contains whitespace";
        var rest = key;
        var variant = rest.IndexOf(VariantSeparator);
        if (variant >= 0)
        {
            var name = rest[(variant + 1)..];
            if (name.Length == 0) return $"variant after '{VariantSeparator}' is empty";
            if (name.Contains(VariantSeparator) || name.Contains(FieldSeparator))
                return $"'{VariantSeparator}' must be the last separator and appear once";
            rest = rest[..variant];
        }

        var field = rest.IndexOf(FieldSeparator);
        if (field >= 0)
        {
            var name = rest[(field + 1)..];
            if (name.Length == 0) return $"field after '{FieldSeparator}' is empty";
            if (name.Contains(FieldSeparator)) return $"'{FieldSeparator}' must appear at most once";
            rest = rest[..field];
        }

        return rest.Length == 0 ? "code part is empty" : null;
    }

    private static string Build(string code, string? field, string? variant)
    {
        var key = code + (field is null ? "" : FieldSeparator + field) + (variant is null ? "" : VariantSeparator + variant);
        var problem = Describe(key);
        if (problem is not null) throw new ArgumentException($"Invalid message key '{key}': {problem}.");
        return key;
    }

    private static string Part(string value, string name)
    {
        if (string.IsNullOrEmpty(value)) throw new ArgumentException($"Message key {name} part is empty.", name);
        foreach (var separator in Separators)
            if (value.Contains(separator))
                throw new ArgumentException($"Message key {name} part '{value}' contains separator '{separator}'.", name);
        return value;
    }
}

/// <summary>One place in non-test source that gets a message by key.</summary>
/// <param name="Key">The constant key as written. It may not follow <see cref="MessageKey"/> grammar — the scanner reports what it reads.</param>
public sealed record MessageKeyUsage(string Key, string File, int Line)
{
    public override string ToString() => $"{File}:{Line} '{Key}'";
}

/// <summary>A message that is gotten with a parameter set other than the catalog template's.</summary>
public sealed class MessageParameterMismatch
{
    public MessageParameterMismatch(MessageKeyUsage usage, IReadOnlyList<string> missing, IReadOnlyList<string> extra)
    {
        Usage = usage;
        Missing = missing;
        Extra = extra;
    }

    public MessageKeyUsage Usage { get; }
    public IReadOnlyList<string> Missing { get; }
    public IReadOnlyList<string> Extra { get; }

    public override string ToString()
    {
        var parts = new List<string>();
        if (Missing.Count > 0) parts.Add("missing " + string.Join(", ", Missing.Select(p => "{" + p + "}")));
        if (Extra.Count > 0) parts.Add("extra " + string.Join(", ", Extra.Select(p => "{" + p + "}")));
        return $"{Usage} {string.Join("; ", parts)}";
    }
}

/// <summary>A message whose call site did not reveal every parameter, so the catalog template could not be checked there.</summary>
public sealed class MessageParameterUnevaluated
{
    public MessageParameterUnevaluated(MessageKeyUsage usage, string reason)
    {
        Usage = usage;
        Reason = reason;
    }

    public MessageKeyUsage Usage { get; }
    public string Reason { get; }

    public override string ToString() => $"{Usage} {Reason}";
}

/// <summary>What <see cref="MessageKeyUsageScanner.Scan"/> found.</summary>
public sealed class MessageKeyUsageReport
{
    internal MessageKeyUsageReport(IReadOnlyList<MessageKeyUsage> missingFromCatalog, IReadOnlyList<string> unusedInCatalog,
        IReadOnlyList<string> declaredNotInCatalog, int scannedFileCount, int usageCount, IReadOnlyList<MessageParameterMismatch> parameterMismatches,
        IReadOnlyList<MessageParameterUnevaluated> unevaluatedParameters)
    {
        MissingFromCatalog = missingFromCatalog;
        UnusedInCatalog = unusedInCatalog;
        DeclaredNotInCatalog = declaredNotInCatalog;
        ScannedFileCount = scannedFileCount;
        UsageCount = usageCount;
        ParameterMismatches = parameterMismatches;
        UnevaluatedParameters = unevaluatedParameters;
    }

    /// <summary>Constant keys in source that the catalog does not contain.</summary>
    public IReadOnlyList<MessageKeyUsage> MissingFromCatalog { get; }

    /// <summary>Catalog keys no source line uses and that are not declared as runtime keys.</summary>
    public IReadOnlyList<string> UnusedInCatalog { get; }

    /// <summary>Declared runtime keys the catalog does not contain.</summary>
    public IReadOnlyList<string> DeclaredNotInCatalog { get; }

    public int ScannedFileCount { get; }
    public int UsageCount { get; }

    /// <summary>Constant keys that source gets with a parameter set other than their template's.</summary>
    public IReadOnlyList<MessageParameterMismatch> ParameterMismatches { get; }

    /// <summary>Constant keys whose call site did not show the parameters being supplied, so they could not be checked.</summary>
    public IReadOnlyList<MessageParameterUnevaluated> UnevaluatedParameters { get; }

    /// <summary>Nothing is missing, unused or mismatched. Unevaluated calls are reported, not failed.</summary>
    public bool IsClean => MissingFromCatalog.Count == 0 && UnusedInCatalog.Count == 0
                           && DeclaredNotInCatalog.Count == 0 && ParameterMismatches.Count == 0;

    public override string ToString()
    {
        var lines = new List<string> { $"scanned {ScannedFileCount} file(s), {UsageCount} constant-key Text call(s)" };
        lines.AddRange(MissingFromCatalog.Select(u => $"missing from catalog: {u}"));
        lines.AddRange(UnusedInCatalog.Select(k => $"unused in catalog: '{k}'"));
        lines.AddRange(DeclaredNotInCatalog.Select(k => $"declared runtime key not in catalog: '{k}'"));
        lines.AddRange(ParameterMismatches.Select(m => $"parameter mismatch: {m}"));
        lines.AddRange(UnevaluatedParameters.Select(u => $"parameters not evaluated: {u}"));
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Finds what source asks the catalog for. Reads C# text with constant message keys, so it is meant for tests: run
/// it over source next to a catalog and fail when it is not <see cref="MessageKeyUsageReport.IsClean"/>.
/// </summary>
public static partial class MessageKeyUsageScanner
{
    /// <summary>Scans every <c>.cs</c> file under <paramref name="sourceRoots"/>; <c>bin</c> and <c>obj</c> are skipped.</summary>
    /// <param name="runtimeKeys">Catalog keys built at runtime and therefore allowed to have no constant usage.</param>
    /// <exception cref="DirectoryNotFoundException">A root does not exist. A mistyped root must not pass as clean.</exception>
    public static MessageKeyUsageReport Scan(MessageCatalog catalog, IEnumerable<string> sourceRoots, IEnumerable<string>? runtimeKeys = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(sourceRoots);
        var roots = sourceRoots.ToArray();
        if (roots.Length == 0) throw new ArgumentException("At least one source root is required.", nameof(sourceRoots));
        foreach (var root in roots)
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Source root not found: " + root);

        var usages = new List<MessageKeyUsage>();
        var mismatches = new List<MessageParameterMismatch>();
        var unevaluated = new List<MessageParameterUnevaluated>();
        var scannedFiles = 0;
        foreach (var file in roots.SelectMany(SourceFiles).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal))
        {
            scannedFiles++;
            var text = File.ReadAllText(file);
            var countedTo = 0;
            var line = 1;
            foreach (Match match in TextCallPattern().Matches(text))
            {
                line += text.AsSpan(countedTo, match.Index - countedTo).Count('\n');
                countedTo = match.Index;
                var call = ReadCall(text, match.Index + match.Length);
                if (call is null) continue;

                var usage = new MessageKeyUsage(call.Value.Key, file, line);
                usages.Add(usage);
                // A key the catalog lacks is already reported; only an exact template exposes its parameters.
                if (!catalog.Contains(usage.Key)) continue;
                if (call.Value.Unreadable is { } reason) { unevaluated.Add(new MessageParameterUnevaluated(usage, reason)); continue; }

                var given = call.Value.Parameters!;
                var expected = catalog.GetParameters(usage.Key);
                var missing = expected.Where(p => !given.Contains(p, StringComparer.Ordinal)).ToArray();
                var extra = given.Where(p => !expected.Contains(p, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToArray();
                if (missing.Length > 0 || extra.Length > 0)
                    mismatches.Add(new MessageParameterMismatch(usage, missing, extra));
            }
        }

        var declared = (runtimeKeys ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        var used = usages.Select(u => u.Key).ToHashSet(StringComparer.Ordinal);
        var missingFromCatalog = usages.Where(u => !catalog.Contains(u.Key)).ToArray();
        var unusedInCatalog = catalog.Keys.Where(k => !used.Contains(k) && !declared.Contains(k)).Order(StringComparer.Ordinal).ToArray();
        var declaredNotInCatalog = declared.Where(k => !catalog.Contains(k)).Order(StringComparer.Ordinal).ToArray();

        return new MessageKeyUsageReport(missingFromCatalog, unusedInCatalog, declaredNotInCatalog,
            scannedFiles, usages.Count, mismatches, unevaluated);
    }

    /// <summary>
    /// Reads the argument list of a <c>Text(</c> call starting just after the opening paren and returns its message
    /// key with the string literal names of any parameter tuples directly in the list.
    /// </summary>
    private static (string Key, IReadOnlyList<string>? Parameters, string? Unreadable)? ReadCall(string text, int start)
    {
        var arguments = CallArgumentReader.Read(text, start, out _);
        if (arguments is null)
        {
            // No balanced list: a still-being-typed call still names the code and must count.
            var open = LeadingKeyPattern().Match(text, start);
            return open.Success ? (open.Groups["key"].Value, null, "argument list could not be read") : null;
        }

        // The key is the argument named key, or the first argument when it carries no name.
        var keyIndex = arguments.ToList().FindIndex(a => a.Name == "key");
        if (keyIndex < 0)
        {
            if (arguments.Count == 0 || arguments[0].Name != null) return null;
            keyIndex = 0;
        }

        var key = CallArgumentReader.PlainStringLiteral(arguments[keyIndex].Expression);
        if (key is null) return null;

        var parameters = new List<string>();
        var dynamic = new List<string>();
        for (var i = 0; i < arguments.Count; i++)
        {
            if (i == keyIndex) continue;
            var name = CallArgumentReader.TupleLiteralName(arguments[i].Expression);
            if (name is not null) parameters.Add(name);
            else dynamic.Add(Shorten(arguments[i].Name is null ? arguments[i].Expression : arguments[i].Name + ": " + arguments[i].Expression));
        }

        // A form with computed parameters can supply any value, so it cannot be checked.
        return dynamic.Count == 0
            ? (key, parameters, null)
            : (key, null, "argument(s) not a (\"name\", value) tuple with a string literal name: " + string.Join(", ", dynamic));
    }

    private static string Shorten(string expression)
    {
        var squashed = WhitespacePattern().Replace(expression, " ");
        return squashed.Length <= 60 ? squashed : squashed[..57] + "...";
    }

    private static IEnumerable<string> SourceFiles(string root)
    {
        foreach (var file in Directory.EnumerateFiles(root, "*.cs")) yield return Path.GetFullPath(file);
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(directory);
            if (name.Equals("bin", StringComparison.OrdinalIgnoreCase) || name.Equals("obj", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var file in SourceFiles(directory)) yield return file;
        }
    }

    [GeneratedRegex(@"(?<![\w@$])Text\s*\(", RegexOptions.CultureInvariant)]
    private static partial Regex TextCallPattern();

    /// <summary>A still-being-typed first argument: the key as a string literal, then the closing paren or the start of the next argument.</summary>
    [GeneratedRegex("""\G\s*(?:key\s*:\s*)?"(?<key>[^"\\\r\n]*)"\s*[,)]""", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingKeyPattern();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespacePattern();
}
