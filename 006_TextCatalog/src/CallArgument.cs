namespace PriroTec.TextCatalog;

/// <summary>One argument of a read call: its name (<c>null</c> when positional) and expression text.</summary>
internal readonly record struct CallArgument(string? Name, string Expression);
