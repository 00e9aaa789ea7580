/*
 * Rewrites a JSON request body so that messages with role "system" become user content. Parse
 * pairs the raw text with its parsed tree or a failure tag, and Normalize consumes that pair. Each
 * system message is merged into an immediately preceding user message or, failing that, relabelled
 * as "user". The Result carries the body, the counts and a skip reason; the original text is
 * returned untouched whenever nothing is rewritten.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroTec.Conductor.Dispatch.Local;

public static class AnthropicSystemRoleNormalizer
{
    public readonly record struct Result(string Body, int NormalizedMessages, int MergedIntoPrevious, string? SkipReason);

    public sealed record ParsedBody(string Text, JsonNode? Root, string? Failure);

    public static ParsedBody Parse(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new ParsedBody(body, null, "empty-body");
        }

        try
        {
            PriroTec.Conductor.Diagnostics.ParseMeter.Tick("anthropic-body");
            return new ParsedBody(body, JsonNode.Parse(body), null);
        }
        catch (JsonException)
        {
            return new ParsedBody(body, null, "unparsable-json");
        }
    }

    public static Result Normalize(string body) =>
        Normalize(Parse(body));

    public static Result Normalize(ParsedBody parsed)
    {
        string body = parsed.Text;
        // A parse failure becomes the skip reason, and the unmodified text is passed back.
        if (parsed.Failure is { } failure)
        {
            return new Result(body, 0, 0, failure);
        }

        if (parsed.Root is not JsonObject root || root["messages"] is not JsonArray messages)
        {
            return new Result(body, 0, 0, "no-messages-array");
        }

        List<int> systemIndexes = [];
        for (int index = 0; index < messages.Count; index++)
        {
            if (messages[index] is JsonObject message &&
                message["role"]?.GetValue<string>() == "system")
            {
                systemIndexes.Add(index);
            }
        }

        // With no system messages the original string is returned rather than a reserialised tree,
        // so formatting is preserved.
        if (systemIndexes.Count == 0)
        {
            return new Result(body, 0, 0, null);
        }

        int merged = 0;
        // Walking from last to first keeps earlier indexes valid after RemoveAt. Example: user,
        // system, system at 0–2: index 2 sees a system predecessor and is relabelled; index 1 then
        // merges into 0, giving two user messages.
        for (int position = systemIndexes.Count - 1; position >= 0; position--)
        {
            int index = systemIndexes[position];
            JsonObject systemMessage = (JsonObject)messages[index]!;
            if (index > 0 &&
                messages[index - 1] is JsonObject previous &&
                previous["role"]?.GetValue<string>() == "user")
            {
                AppendContent(previous, systemMessage["content"]);
                messages.RemoveAt(index);
                merged++;
                continue;
            }

            systemMessage["role"] = "user";
        }

        // NormalizedMessages counts every system message found, whether merged or relabelled;
        // MergedIntoPrevious counts only the removed ones.
        return new Result(
            root.ToJsonString(),
            systemIndexes.Count,
            merged,
            null);
    }

    private static void AppendContent(JsonObject target, JsonNode? source)
    {
        // Content arrives either as a bare string or as an array of content
        // blocks; both are appended as blocks.
        JsonArray blocks = AsBlockArray(target["content"]);
        // Sources that are neither a string nor an array add nothing, but the target's content is
        // still rewritten as an array.
        switch (source)
        {
            case JsonValue value when value.TryGetValue(out string? text):
                blocks.Add(TextBlock(text));
                break;
            case JsonArray array:
                // Iterating a snapshot and detaching each block first is required, since a
                // JsonNode with a parent cannot be added to another array.
                foreach (JsonNode? block in array.ToArray())
                {
                    array.Remove(block);
                    blocks.Add(block);
                }

                break;
        }

        target["content"] = blocks;
    }

    /// <summary>
    /// Turns existing content into a fresh block array: a string becomes one text block, array
    /// blocks are moved over, and anything else yields an empty array.
    /// </summary>
    private static JsonArray AsBlockArray(JsonNode? content)
    {
        switch (content)
        {
            case JsonArray blocks:
            {
                JsonArray relocated = new();
                foreach (JsonNode? block in blocks.ToArray())
                {
                    blocks.Remove(block);
                    relocated.Add(block);
                }

                return relocated;
            }
            case JsonValue value when value.TryGetValue(out string? text):
                return [TextBlock(text)];
            default:
                return [];
        }
    }

    private static JsonObject TextBlock(string text) => new()
    {
        ["type"] = "text",
        ["text"] = text,
    };
}
