namespace PriroTec.TextCatalog;

/// <summary>One module catalog file, as its name (<c>messages.&lt;module&gt;.&lt;language&gt;.json</c>) and JSON text.</summary>
public sealed record MessageCatalogFile(string Name, string Json);
