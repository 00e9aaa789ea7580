namespace PriroTec.TextCatalog;

/// <summary>One message catalog entry: a dotted key and its template; <c>Template</c> is <c>null</c> when the value is no valid template.</summary>
internal readonly record struct CatalogEntry(string Key, MessageTemplate? Template);
