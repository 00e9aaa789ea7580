/*
 * Turns catalog JSON text into a list of entries, passing each problem it finds to the caller's
 * report callback as a message. Malformed JSON or a non-object root gives an empty list. Otherwise
 * each property is checked in document order: duplicate key, key validity via MessageKey, string
 * value, then template syntax via MessageTemplate.
 */
using System.Text.Json;

namespace PriroTec.TextCatalog;

/// <summary>Reads the catalog file (a flat object of string values) into <see cref="CatalogEntry"/> values.</summary>
internal static class CatalogJson
{
    /// <summary>Parses <paramref name="json"/> and reports JSON, key and template problems through <paramref name="report"/>.</summary>
    public static List<CatalogEntry> Read(string json, Action<string> report)
    {
        var entries = new List<CatalogEntry>();

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            report("invalid JSON: " + e.Message);
            return entries;
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                report($"root must be a JSON object, found {document.RootElement.ValueKind}");
                return entries;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var key = property.Name; // JsonDocument reports an escaped key decoded
                // Only the first occurrence of a key counts. Later ones are reported and skipped,
                // even when the first occurrence was itself invalid.
                if (!seen.Add(key))
                {
                    report("duplicate key '" + key + "'");
                    continue;
                }

                var keyProblem = MessageKey.Describe(key);
                if (keyProblem != null)
                {
                    report("invalid key '" + key + "': " + keyProblem);
                    continue;
                }

                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    report($"key '{key}': value must be a string, found {property.Value.ValueKind}");
                    // A non-string value still yields an entry with a null template, so the key
                    // stays listed. An invalid key yields no entry at all.
                    entries.Add(new CatalogEntry(key, Template: null));
                    continue;
                }

                var template = MessageTemplate.TryParse(property.Value.GetString()!, out var templateError);
                if (template == null)
                    report("key '" + key + "': " + templateError);
                // A template that fails to parse is likewise added, with a null template.
                entries.Add(new CatalogEntry(key, template));
            }
        }

        return entries;
    }
}
