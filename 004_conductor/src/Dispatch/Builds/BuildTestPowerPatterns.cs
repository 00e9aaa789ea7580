/*
 * Regexes and lookups used by the test-power detectors, split by language: LanguageOf classifies a
 * path by extension, and callers pick the C# or script pattern for assertions, test declarations,
 * skips, suppression comments and directives, limit-like names and numbers, and process-wide
 * culture or timezone changes. All patterns are culture-invariant and match within one line of
 * text.
 */
using System.Text.RegularExpressions;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Test gucu dedektorlerinin ve eski kod tanimasinin desenleri, dile gore.</summary>
public static class BuildTestPowerPatterns
{
    /// <summary>
    /// Case-sensitive unless a pattern spells out both cases, as LimitName does.
    /// </summary>
    private const RegexOptions Options = RegexOptions.CultureInvariant;

    /// <summary>
    /// Extensions compare case-insensitively; .vue files count as script.
    /// </summary>
    private static readonly HashSet<string> ScriptExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".ts", ".tsx", ".mts", ".cts", ".js", ".jsx", ".mjs", ".cjs", ".vue" };

    public static BuildSourceLanguage LanguageOf(string path)
    {
        // Example: "src/Foo.CS" gives CSharp, "app.vue" gives Script, "README.md" gives None.
        var extension = Path.GetExtension(path);
        return extension.Equals(".cs", StringComparison.OrdinalIgnoreCase) ? BuildSourceLanguage.CSharp
            : ScriptExtensions.Contains(extension) ? BuildSourceLanguage.Script
            : BuildSourceLanguage.None;
    }

    // Test kurulum dosyasi: setup.ts, setupTests.ts, vitest.setup.ts ...
    public static bool IsSetupFile(string path) =>
        Path.GetFileName(path).ToLowerInvariant() is var name && (name.StartsWith("setup", StringComparison.Ordinal) || name.Contains(".setup.", StringComparison.Ordinal));

    /// <summary>
    /// Matches Assert-family calls, including generic ones opened with &lt;, and fluent .Should...(
    /// calls.
    /// </summary>
    public static readonly Regex CSharpAssertion = new(@"\b(?:Assert|CollectionAssert|StringAssert|ClassicAssert)\.\w+\s*[(<]|\.Should\w*\s*\(", Options);

    /// <summary>
    /// The lookbehind rejects names preceded by a word character, dot or $, so "myexpect(" and
    /// "obj.expect(" do not match, while chained forms such as "expect.soft(" do.
    /// </summary>
    public static readonly Regex ScriptAssertion = new(@"(?<![\w.$])(?:expect|assert)(?:\.\w+)*\s*\(", Options);

    // Test bildirimi: C#'ta test ozniteligi, betikte it(...)/test(...).
    public static readonly Regex CSharpTestDeclaration = new(@"\[\s*(?:[\w.]+\.)?(?:Fact|Theory|Test|TestMethod|DataTestMethod|TestCase)\b", Options);

    /// <summary>
    /// Same lookbehind as ScriptAssertion; it.each( and test.only( also match.
    /// </summary>
    public static readonly Regex ScriptTestDeclaration = new(@"(?<![\w.$])(?:it|test)(?:\.\w+)*\s*\(", Options);

    /// <summary>
    /// Skip as a named argument, Ignore or Explicit attributes, and inconclusive or ignored
    /// asserts.
    /// </summary>
    public static readonly IReadOnlyList<Regex> CSharpSkip =
    [
        new(@"\bSkip\s*=", Options),
        new(@"\[\s*(?:Ignore|Explicit)\b", Options),
        new(@"\bAssert\.(?:Inconclusive|Ignore)\s*\(", Options),
    ];

    public static readonly IReadOnlyList<Regex> ScriptSkip =
    [
        new(@"(?<![\w.$])(?:it|test|describe)\.(?:skip|todo)\b", Options),
        new(@"(?<![\w.$])x(?:it|test|describe)\s*\(", Options),
    ];

    /// <summary>
    /// Matches whole identifiers containing a limit-like word, e.g. "MaxRetries" or
    /// "retryTimeoutMs".
    /// </summary>
    public static readonly Regex LimitName = new(@"\b\w*(?:[Tt]imeout|[Ll]imit|[Mm]ax|[Tt]hreshold|[Tt]olerance|[Bb]udget|[Dd]elta|[Ee]psilon|[Pp]recision)\w*", Options);

    /// <summary>
    /// Digits with underscores and an optional fraction, e.g. 1_000 or 2.5.
    /// </summary>
    public static readonly Regex NumericLiteral = new(@"\b\d[\d_]*(?:\.\d+)?\b", Options);

    /// <summary>
    /// Without Singleline the dot stops at a newline, so only a comment opened and closed on the
    /// same line is captured.
    /// </summary>
    public static readonly Regex HtmlComment = new(@"<!--(?<body>.*?)-->", Options);

    public static readonly Regex EslintDisable = new(@"\beslint-disable(?:-next-line|-line)?\b", Options);

    // ESLint'in gerekce bicimi: "-- neden".
    public static readonly Regex EslintDescription = new(@"--\s*\S", Options);

    /// <summary>
    /// Anchored at line start, so a directive preceded by code does not match.
    /// </summary>
    public static readonly Regex PragmaDisable = new(@"^\s*#\s*pragma\s+warning\s+disable\b", Options);

    public static readonly Regex SuppressMessage = new(@"\bSuppressMessage(?:Attribute)?\s*\(", Options);

    public static readonly Regex Justification = new(@"\bJustification\s*=", Options);

    /// <summary>
    /// Treats "", whitespace-only and verbatim empty strings, and string.Empty as an empty
    /// justification.
    /// </summary>
    public static readonly Regex EmptyJustification = new(@"\bJustification\s*=\s*(?:@?""\s*""|string\.Empty)", Options);

    public static readonly Regex TsDirective = new(@"@ts-(?:ignore|expect-error|nocheck)\b", Options);

    /// <summary>
    /// Captures the declared type's name in the "name" group.
    /// </summary>
    public static readonly Regex TypeDeclaration = new(@"\b(?:class|record|struct|interface|enum)\s+(?<name>[A-Za-z_]\w*)", Options);

    // Ilk argumani beklenen deger olan cagri; eslesme arguman listesinin acilisinda biter.
    public static Regex AssertionCall(BuildSourceLanguage language) =>
        language == BuildSourceLanguage.CSharp ? CSharpExpected : ScriptExpected;

    /// <summary>
    /// Allows explicit generic arguments that contain no parentheses before the argument list.
    /// </summary>
    private static readonly Regex CSharpExpected = new(@"\bAssert\.\w+(?:<[^>()]*>)?\s*\(", Options);

    private static readonly Regex ScriptExpected = new(@"\.(?:toBe|toEqual|toStrictEqual|toMatchObject)\s*\(", Options);

    /// <summary>
    /// Whole-text match of a capitalised name followed by one or more member accesses, e.g.
    /// "Status.Ready".
    /// </summary>
    public static readonly Regex TypeMemberAccess = new(@"^(?<type>[A-Z]\w*)(?:\.\w+)+$", Options);

    public static readonly IReadOnlySet<string> FrameworkTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "String", "Int32", "Int64", "Double", "Decimal", "Boolean", "Guid", "DateTime", "DateTimeOffset", "TimeSpan",
        "Math", "Array", "Enumerable", "Environment", "Path", "Encoding", "CultureInfo", "StringComparison",
        "StringComparer", "Convert", "Uri", "HttpStatusCode", "Task", "Number", "Object", "JSON", "Date",
    };

    public static readonly IReadOnlyList<string> TestTypeSuffixes = ["Test", "Tests", "Fixture", "Fake", "Mock", "Stub"];

    // Surecin tamamini etkileyen kultur / saat dilimi atamasi.
    public static readonly Regex ProcessGlobalLevers = new(@"\b(?:DefaultThreadCurrent(?:UI)?Culture|Current(?:UI)?Culture)\s*=(?!=)|\bprocess\.env\.TZ\s*=(?!=)", Options);

    public static readonly Regex EnableAutoUnmount = new(@"\benableAutoUnmount\s*\(", Options);

    /// <summary>
    /// A teleport key followed by a non-empty value up to a comma, brace or space.
    /// </summary>
    public static readonly Regex TeleportStub = new(@"\b[Tt]eleport\s*:\s*[^,}\s]+", Options);
}
