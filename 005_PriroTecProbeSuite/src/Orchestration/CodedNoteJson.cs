using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Serialization of a <see cref="CodedNote"/> to and from the small JSON objects persisted in run-set
/// cell notes.
///
/// <para><b>Strict object:</b> <c>{"code","params","text","parts":[{"slot","subject","code","params","text"}]}</c>;
/// <see cref="CodedNote.Params"/> values are JSON scalars, <c>null</c> (an absent value), or an array of scalars.</para>
///
/// <para><b>Reader contract:</b> <see cref="Read"/> and <see cref="Deserialize"/> return an instance or
/// <c>null</c>; a malformed note is the same case as an absent one.</para>
/// </summary>
public static class CodedNoteJson
{
    public static JsonObject ToJson(CodedNote note)
    {
        if (note == null)
            return null;
        var parts = new JsonArray();
        foreach (var part in note.Parts)
            parts.Add(new JsonObject
            {
                ["slot"] = part.Slot,
                ["subject"] = part.Subject,
                ["code"] = part.Code,
                ["params"] = ParamsJson(part.Params),
                ["text"] = part.Text,
            });
        return new JsonObject
        {
            ["code"] = note.Code,
            ["params"] = ParamsJson(note.Params),
            ["text"] = note.Text,
            ["parts"] = parts,
        };
    }

    public static string Serialize(CodedNote note)
        => ToJson(note)?.ToJsonString();

    /// <summary>Parses a stored note; <c>null</c> for null/blank input, malformed JSON or a missing code.</summary>
    public static CodedNote Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return Read(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads a coded note from a JSON element; <c>null</c> when it is not an object or has no code.</summary>
    public static CodedNote Read(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object || Str(element, "code") is not { Length: > 0 } code)
            return null;
        var parts = new List<CodedNotePart>();
        if (element.TryGetProperty("parts", out var partsElement) && partsElement.ValueKind == JsonValueKind.Array)
            foreach (var partElement in partsElement.EnumerateArray())
            {
                if (partElement.ValueKind != JsonValueKind.Object || Str(partElement, "code") is not { Length: > 0 } partCode)
                    continue;
                parts.Add(new CodedNotePart(
                    Str(partElement, "slot") ?? "",
                    Str(partElement, "subject"),
                    partCode,
                    Params(partElement),
                    Str(partElement, "text") ?? ""));
            }
        return new CodedNote(code, Params(element), Str(element, "text") ?? "") { Parts = parts };
    }

    private static JsonObject ParamsJson(IReadOnlyDictionary<string, object> values)
    {
        var json = new JsonObject();
        foreach (var (key, value) in values)
            json[key] = value switch
            {
                null => null,
                string text => JsonValue.Create(text),
                IEnumerable<string> items => new JsonArray(items.Select(item => (JsonNode)JsonValue.Create(item)).ToArray()),
                _ => System.Text.Json.JsonSerializer.SerializeToNode(value),
            };
        return json;
    }

    private static IReadOnlyDictionary<string, object> Params(JsonElement element)
    {
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        if (!element.TryGetProperty("params", out var paramsElement) || paramsElement.ValueKind != JsonValueKind.Object)
            return values;
        foreach (var property in paramsElement.EnumerateObject())
            values[property.Name] = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => property.Value.TryGetInt32(out var integer) ? (object)integer
                    : property.Value.TryGetInt64(out var bigInteger) ? (object)bigInteger : (object)property.Value.GetDouble(),
                JsonValueKind.Array => property.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())
                    .ToArray(),
                _ => null,
            };
        return values;
    }

    private static string Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
