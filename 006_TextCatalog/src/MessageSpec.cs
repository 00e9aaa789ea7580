/*
 * Holds a non-empty message key and the parameter names it expects, rejecting an empty key or a
 * null parameter array; the stored array is the one passed in.
 */
namespace PriroTec.TextCatalog;

/// <summary>A message key with its expected parameters.</summary>
[Obsolete("The host no longer mirrors the catalog; Load audits the files, Text checks arguments at the call and MessageKeyUsageScanner finds missing/unused keys in tests.")]
public sealed class MessageSpec
{
    public MessageSpec(string key, params string[] parameters)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(parameters);
        Key = key;
        Parameters = parameters;
    }

    public string Key { get; }
    public IReadOnlyList<string> Parameters { get; }
}
