using PriroTec.Conductor.Diagnostics;

namespace PriroTec.Conductor.Errors;

/// <summary>
/// <see cref="ConductorException.Extensions"/> kurmanın ortak fabrikası.
/// </summary>
public static class ErrorParams
{
    /// <summary>Değer etiketlerinden ordinal anahtarlı bir uzantı sözlüğü kurar.</summary>
    public static IReadOnlyDictionary<string, object?> Of(params (string Key, object? Value)[] values)
    {
        var extensions = new Dictionary<string, object?>(values.Length, StringComparer.Ordinal);
        foreach (var (key, value) in values)
        {
            extensions.Add(key, value);
        }
        return extensions;
    }

    /// <summary>Metin ve metin listesi değerlerindeki gizli bilgileri ayıklanmış bir
    /// kopya döndürür; diğer değerler aynen kalır.</summary>
    public static IReadOnlyDictionary<string, object?> Redacted(IReadOnlyDictionary<string, object?> values)
        => values.ToDictionary(p => p.Key, p => p.Value switch
        {
            string t => (object?)SecretRedaction.Apply(t),
            IEnumerable<string> t => t.Select(SecretRedaction.Apply).ToArray(),
            var t => t,
        }, StringComparer.Ordinal);

    /// <summary>Değer sözleşmenin izin verdiği düz bir değer mi: null, metin, sayı,
    /// tarih/zaman ya da metin listesi.</summary>
    public static bool IsContractValue(object? value)
        => value is null or string or byte or sbyte or short or ushort or int or uint or long or ulong
            or float or double or decimal or DateTimeOffset or DateTime or IEnumerable<string>;
}
