using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Model-to-config pin catalog. The on-disk source of the per-model <c>config.json</c>
/// path is <c>screen-config-pins.json</c> next to the runner.
/// </summary>
public sealed class ScreenConfigPinCatalog
{
    /// <summary>File name of the on-disk pin catalog (<c>runner/screen-config-pins.json</c>).</summary>
    public const string FileName = "screen-config-pins.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Dictionary<string, ScreenConfigPin> pins;

    private ScreenConfigPinCatalog(IEnumerable<ScreenConfigPin> entries, string? unreadableSource = null)
    {
        pins = entries.ToDictionary(p => p.ModelKey, StringComparer.Ordinal);
        UnreadableSource = unreadableSource;
    }

    public static ScreenConfigPinCatalog Empty { get; } = new(Array.Empty<ScreenConfigPin>());

    /// <summary>
    /// A catalog that could NOT be read where one was needed (K-11, 11 Tem 2026): the source path
    /// rides along so <see cref="ScreenConfigResolver"/> can name it instead of pretending the catalog
    /// vouched for nothing.
    /// </summary>
    public static ScreenConfigPinCatalog Unreadable(string source) => new(Array.Empty<ScreenConfigPin>(), source);

    /// <summary>Kaynak okunamadiysa yolu; okundu ya da yok diyse <c>null</c>.</summary>
    public string? UnreadableSource { get; }

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    public IReadOnlyCollection<ScreenConfigPin> Pins => pins.Values;

    /// <summary>Reads the pin catalog; a missing file yields an empty catalog (resolver falls back).</summary>
    /// <remarks>
    /// Yapisi bozuk kataloga SESSIZCE eski davranis donmek yanlis ders verirdi: kullanici pin ekler,
    /// okuyucu duser, koleksiyon bekledigi config'i OTOMATIK secer. Dolayisiyla burada FAIL-STOP --
    /// kosum baslamadan OkuyucuHatasi ile kesilir; eksik dosya ise "pin yok" demektir ve ayri.
    /// </remarks>
    public static ScreenConfigPinCatalog Load(string? path = null)
    {
        var target = path ?? DefaultPath;
        if (!File.Exists(target))
        {
            return Empty;
        }

        ScreenConfigPinFile? file;
        try
        {
            file = JsonSerializer.Deserialize<ScreenConfigPinFile>(File.ReadAllText(target), Json);
        }
        catch (JsonException ex)
        {
            throw new ProbeInputException($"{target}: config pin katalogu ayristirilamadi -- {ex.Message}", ex);
        }

        var entries = file?.Pins ?? Array.Empty<ScreenConfigPin>();
        foreach (var pin in entries)
        {
            if (string.IsNullOrWhiteSpace(pin.ModelKey) || string.IsNullOrWhiteSpace(pin.RelativePath))
            {
                throw new ProbeInputException($"{target}: her pin modelKey ve relativePath tasimali.", null);
            }

            if (string.IsNullOrWhiteSpace(pin.Reason))
            {
                throw new ProbeInputException($"{target}: '{pin.ModelKey}' pini gerekcesiz -- reason zorunlu.", null);
            }
        }

        return new ScreenConfigPinCatalog(entries);
    }

    public ScreenConfigPin? For(string modelKey)
    {
        return string.IsNullOrWhiteSpace(modelKey) ? null : pins.GetValueOrDefault(modelKey);
    }
}

/// <summary>One pinned model: LM Studio cache root relative <c>config.json</c> path (posix separators).</summary>
public sealed record ScreenConfigPin(
    [property: JsonPropertyName("modelKey")] string ModelKey,
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>Root object for <c>screen-config-pins.json</c>.</summary>
internal sealed record ScreenConfigPinFile(
    [property: JsonPropertyName("pins")] IReadOnlyList<ScreenConfigPin> Pins);
