namespace PriroTec.TextCatalog;

/// <summary>A message catalog could not be loaded or was violated: JSON, key, template or argument problems each listed.</summary>
public sealed class MessageCatalogException : Exception
{
    public MessageCatalogException(string catalogSource, IReadOnlyList<string> problems)
        : base(BuildMessage(catalogSource, problems))
    {
        CatalogSource = catalogSource;
        Problems = problems;
    }

    /// <summary>The resource name (<c>&lt;assembly&gt;:&lt;file&gt;</c>) or <c>inline</c> for test-parsed strings.</summary>
    public string CatalogSource { get; }
    public IReadOnlyList<string> Problems { get; }

    private static string BuildMessage(string catalogSource, IReadOnlyList<string> problems) =>
        $"Message catalog '{catalogSource}' is invalid ({problems.Count} problem(s)):" + Environment.NewLine +
        string.Join(Environment.NewLine, problems.Select(p => "- " + p));
}
