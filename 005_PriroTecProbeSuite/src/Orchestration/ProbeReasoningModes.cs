/*
 * Encodes a reasoning mode as one string: the fallback Unknown, a compat or native default, or a
 * prefixed parametric value. Compat and Native build parametric values from caller input, trimming
 * it and rejecting empty input and any spelling of "default". IsValid and Normalize check strings
 * that were already stored. FromEvidence reads the mode from a JSON evidence object. Compat and
 * Native keep the caller's casing, but FromEvidence lowercases, so "native:High" and "native:high"
 * are both valid yet are not equal.
 */
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>Akıl yürütme modu değerleri: <c>unknown</c>, <c>compat:x</c>, <c>native:x</c>.</summary>
public static class ProbeReasoningModes
{
    /// <summary>
    /// Normalize and FromEvidence fall back to this value whenever no usable mode is found.
    /// </summary>
    public const string Unknown = "unknown";
    /// <summary>
    /// Neither Compat, Native nor FromEvidence ever returns the two default constants; only IsValid
    /// accepts them.
    /// </summary>
    public const string CompatDefault = "compat:default";
    private const string CompatPrefix = "compat:";
    private const string NativePrefix = "native:";
    public const string NativeDefault = "native:default";

    /// <summary>
    /// Example: Compat("  high ") trims to "high" and returns "compat:high".
    /// </summary>
    public static string Compat(string effort)
    {
        var normalized = effort.Trim();
        if (normalized.Length == 0)
        {
            throw new ArgumentException("effort bos olamaz -- bilinmiyorsa Unknown kullanin.", nameof(effort));
        }

        // The check ignores case, so "Default" and "DEFAULT" are rejected too.
        if (string.Equals(normalized, "default", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("'default' rezerve: CompatDefault 'hic gonderilmedi' anlamini tasir. Acikca gonderilen bir 'default' effort'u ayni string'e duser ve iki zit durum ayirt edilemez hale gelir.", nameof(effort));
        }

        return CompatPrefix + normalized;
    }

    public static string Native(string mode)
    {
        var normalized = mode.Trim();
        if (normalized.Length == 0)
        {
            throw new ArgumentException("mod bos olamaz -- bilinmiyorsa Unknown kullanin.", nameof(mode));
        }

        if (string.Equals(normalized, "default", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("'default' rezerve: NativeDefault 'hic gonderilmedi' anlamini tasir. Acikca uygulanan bir 'default' modu ayni string'e duser ve iki zit durum ayirt edilemez hale gelir.", nameof(mode));
        }

        return NativePrefix + normalized;
    }

    /// <summary>
    /// Equality and prefix checks run on the untrimmed value. So " unknown" with a leading space is
    /// invalid, while "compat:x " with a trailing space passes.
    /// </summary>
    public static bool IsValid(string? value)
    {
        return value is not null
            && value.Trim().Length > 0
            && (value == Unknown
                || value == CompatDefault
                || value == NativeDefault
                || IsParametric(value, CompatPrefix)
                || IsParametric(value, NativePrefix));
    }

    /// <summary>
    /// The trim only matters for trailing whitespace, because leading whitespace already fails
    /// IsValid. For example, "compat:x " becomes "compat:x", and null becomes Unknown.
    /// </summary>
    public static string Normalize(string? value) => IsValid(value) ? value!.Trim() : Unknown;

    /// <summary>Değer verilen önekle başlıyor ve önekten sonra boş olmayan bir parça taşıyor mu.</summary>
    private static bool IsParametric(string value, string prefix)
    {
        // The prefix alone, as in "compat:", or the prefix followed only by spaces, as in "compat:
        // ", has no remainder after the trim and is rejected.
        return value.StartsWith(prefix, StringComparison.Ordinal)
            && value.Length > prefix.Length
            && value[prefix.Length..].Trim().Length > 0;
    }

    /// <summary>
    /// Kanıttan modu okur: varsa <c>params</c> nesnesinden, yoksa kökten; önce <c>reasoning</c>
    /// (<c>native:x</c>), sonra <c>reasoningEffort</c> (<c>compat:x</c>); ikisi de yoksa <see cref="Unknown"/>.
    /// </summary>
    public static string FromEvidence(JsonElement root)
    {
        // "params" is used only when it is a JSON object; any other kind, such as a string or
        // null, falls back to reading from the root.
        JsonElement container = root.TryGetProperty("params", out var paramsElement) && paramsElement.ValueKind == JsonValueKind.Object
            ? paramsElement
            : root;
        var native = Text(container, "reasoning");
        if (!string.IsNullOrWhiteSpace(native))
        {
            // "reasoning" wins over "reasoningEffort". A "default" value here returns Unknown
            // without looking at reasoningEffort. Example: {"reasoning":" High "} gives
            // "native:high".
            return string.Equals(native.Trim(), "default", StringComparison.OrdinalIgnoreCase) ? Unknown : NativePrefix + native.Trim().ToLowerInvariant();
        }

        var compat = Text(container, "reasoningEffort");
        // A missing, blank or "default" reasoningEffort all map to Unknown.
        return string.IsNullOrWhiteSpace(compat) || string.Equals(compat.Trim(), "default", StringComparison.OrdinalIgnoreCase) ? Unknown : CompatPrefix + compat.Trim().ToLowerInvariant();
    }

    private static string? Text(JsonElement root, string name)
    {
        // A property that is not a string, such as a number or a boolean, counts as absent.
        return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }
}
